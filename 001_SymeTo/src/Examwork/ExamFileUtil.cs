using SymeTo.Examwork;
using SymeTo.NetworkModel;
using System;
using System.IO;

namespace SymeTo.Examwork
{
    public class ExamFileUtil
    {
        /// <summary>
        /// Returns the full path of the newest file in the "apws" folder under the current
        /// directory matching the MAC, exam id and page, or null if none match.
        /// </summary>
        public static string pathAPWAnswer(string teachermac, string stuExamId, int stupage)
        {
            //去除冒号以匹配文件名中的 mac
            var mac = teachermac.Replace(":", "");
            var result = Directory.GetFiles(Path.Combine(Directory.GetCurrentDirectory(), "apws"));
            long maxTs = 0; int index = -1;
            for (int i = 0; i < result.Length; i++)
            {
                // Names need at least six '_' parts; fields are read from the end: MAC fourth from
                // last, exam id third from last, timestamp second from last; page is the first
                // part.
                var spliParts = Path.GetFileName(result[i]).Split('_');
                if (spliParts.Length >= 6)
                {
                    int page = 1; long ts = long.MaxValue; string date = "0"; string stuId = "0";
                    // If parsing fails, TryParse sets the out value to 0, so an unparsed page only
                    // matches page 0 and an unparsed timestamp counts as 0.
                    int.TryParse(spliParts[0], out page);
                    long.TryParse(spliParts[spliParts.Length - 2], out ts);
                    date = spliParts[spliParts.Length - 3];
                    stuId = spliParts[spliParts.Length - 4];
                    if (mac.Equals(stuId, StringComparison.CurrentCultureIgnoreCase) && date.Equals(stuExamId) && stupage == page)
                    {
                        // Using >= means among files with equal timestamps the one listed last
                        // wins.
                        if (ts >= maxTs)
                        {
                            index = i;
                            maxTs = ts;
                        }
                    }
                }
            }
            if (index > -1)
            {
                return result[index];
            }
            return null;
        }
    }
}
