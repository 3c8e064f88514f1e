/*
 * Regular-expression helpers that return whole matched text, not groups.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Tianya
{
    //正则表达式取值
    static class StrOper
    {
        //第一个匹配的值，没有则返回""
        internal static String Find(String p_sText, String p_sPattern)
        {
            return Regex.Match(p_sText, p_sPattern).Value;
        }
        //所有匹配的值
        internal static List<String> FindAll(String p_sText, String p_sPattern)
        {
            List<String> lResult = new List<String>();
            // Matches are non-overlapping and kept in text order; no match gives an empty list.
            foreach (Match m in Regex.Matches(p_sText, p_sPattern))
            { lResult.Add(m.Value); }
            return lResult;
        }
    }
}
