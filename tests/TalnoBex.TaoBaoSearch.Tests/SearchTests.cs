/*
 * xUnit tests that run Search.GetTaobao and Search.GetTmall against the local site StandInSite
 * starts once for the class. They check page sizes, that two consecutive pages share no item, that
 * titles hold the keyword, that a filter orders prices, and that an unmatched keyword, or Tmall
 * without cookies, yields null.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace TalnoBex.TaoBaoSearch.Tests
{
    public class SearchTests : IClassFixture<StandInSite>
    {
        const string Keyword = "连衣裙";
        const string Cookies = "cookie2=1";

        /// <summary>
        /// Casts each item's value under name to string; a missing key throws and fails the test.
        /// </summary>
        static List<string> Field(List<Dictionary<string, object>> items, string name)
        {
            return items.Select(item => (string)item[name]).ToList();
        }

        [Fact]
        public void GetTaobao_PagesThroughTheGbkKeywordsItems44AtATime()
        {
            var first = Search.GetTaobao(Keyword, 0, "");
            var second = Search.GetTaobao(Keyword, 1, "");

            Assert.Equal(44, first.Count);
            // With 44 items on page 0, a second page of 1 to 43 means the results end on page 1.
            Assert.InRange(second.Count, 1, 43);
            Assert.All(Field(first, "raw_title").Concat(Field(second, "raw_title")), title => Assert.Contains(Keyword, title));
            // Disjoint nid sets show page index 1 returns the next items, not page 0 again.
            Assert.Empty(Field(first, "nid").Intersect(Field(second, "nid")));
        }

        [Fact]
        public void GetTaobao_AppendsTheFilterToTheQuery()
        {
            var prices = Field(Search.GetTaobao(Keyword, 0, "&sort=price-asc"), "view_price").Select(decimal.Parse).ToList();

            // A list equal to its own ascending sort shows the price-asc filter took effect.
            Assert.Equal(prices.OrderBy(price => price), prices);
        }

        [Fact]
        public void GetTaobao_WithoutAMatch_ReturnsNull()
        {
            Assert.Null(Search.GetTaobao("毛衣", 0, ""));
        }

        [Fact]
        public void GetTmall_WithCookies_PagesThroughTheProducts60AtATime()
        {
            var first = Search.GetTmall(Keyword, 0, "", Cookies);
            var second = Search.GetTmall(Keyword, 1, "", Cookies);

            Assert.Equal(60, first.Count);
            Assert.InRange(second.Count, 1, 59);
            Assert.All(first.Concat(second), item =>
            {
                Assert.StartsWith("//detail.tmall.com/item.htm?id=", (string)item["detail_url"]);
                Assert.Contains(Keyword, (string)item["raw_title"]);
                Assert.NotEmpty((string)item["nick"]);
            });
            Assert.Empty(Field(first, "detail_url").Intersect(Field(second, "detail_url")));
        }

        [Fact]
        public void GetTmall_RedirectedToLogin_ReturnsNull()
        {
            // Empty cookies give the login redirect named in the test.
            Assert.Null(Search.GetTmall(Keyword, 0, "", ""));
        }

        [Fact]
        public void GetTmall_WithoutAMatch_ReturnsNull()
        {
            Assert.Null(Search.GetTmall("毛衣", 0, "", Cookies));
        }
    }
}
