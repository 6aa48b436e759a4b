/*
 * Collects the distinct first capture group of every regex match, so the pattern must define one
 * group. For example, \[#(.+?)#\] over "[#A.B#][#A.B#]" yields {A.B}.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Talneren.Sender.BpmSmsIntegration
{
    public class BpmMacrosFinder
    {
        public static ISet<string> FindMacros(string text, string regexMask)
        {
            var macroses = new HashSet<string>();
            MatchCollection matchCollection = Regex.Matches(text, regexMask);
            foreach (Match match in matchCollection)
            {
                macroses.Add(match.Groups[1].Value);
            }

            return macroses;
        }
    }
}
