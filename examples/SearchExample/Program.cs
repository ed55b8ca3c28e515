/*
 * Runs one Tmall or Taobao search from the command line and prints each item as a tab-separated
 * line of key=value pairs, or a message on null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalnoBex.TaoBaoSearch;

// Usage: SearchExample taobao|tmall KEYWORD PAGE_INDEX [FILTER] [COOKIES]
class Program
{
    static void Main(string[] args)
    {
        string filter = args.Length > 3 ? args[3] : "";
        // Any first argument except "tmall" selects Taobao; only Tmall takes cookies.
        List<Dictionary<string, object>> items = args[0] == "tmall"
            ? Search.GetTmall(args[1], int.Parse(args[2]), filter, args.Length > 4 ? args[4] : "")
            : Search.GetTaobao(args[1], int.Parse(args[2]), filter);
        if (items == null)
        {
            Console.WriteLine("no result (or a login is required)");
            return;
        }
        foreach (var item in items)
            Console.WriteLine(string.Join("\t", item.Select(field => field.Key + "=" + field.Value)));
    }
}
