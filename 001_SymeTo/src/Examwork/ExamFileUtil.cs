/*
 * Finds the stored answer file for one teacher device, exam and page. It lists the apws folder
 * under the current working directory and parses each file name by splitting on underscores. Among
 * the matching files, the one with the largest timestamp is returned, or null when nothing
 * matches.
 */
using SymeTo.Examwork;
using SymeTo.NetworkModel;
using System;
using System.IO;

namespace SymeTo.Examwork
{
    public class ExamFileUtil
    {
        public static string pathAPWAnswer(string teachermac, string stuExamId, int stupage)
        {
            //去除冒号以匹配文件名中的 mac
            var mac = teachermac.Replace(":", "");
            var files = Directory.GetFiles(Path.Combine(Directory.GetCurrentDirectory(), "apws"));
            long maxTs = 0; int index = -1;
            for (int i = 0; i < files.Length; i++)
            {
                var splitParts = Path.GetFileName(files[i]).Split('_');
                // Names with fewer than six parts are skipped. Page is read from the first part,
                // and the timestamp, exam id and mac from the second, third and fourth parts from
                // the end. For example, 3_a_b_AABB_E1_1700_z gives page 3, mac AABB, exam E1 and
                // ts 1700.
                if (splitParts.Length >= 6)
                {
                    // A part that fails to parse leaves page or ts at 0. Such a page then matches
                    // only stupage 0, and a ts of 0 still passes the >= check while maxTs is 0.
                    int.TryParse(splitParts[0], out int page);
                    long.TryParse(splitParts[splitParts.Length - 2], out long ts);
                    string examId = splitParts[splitParts.Length - 3];
                    string fileMac = splitParts[splitParts.Length - 4];
                    if (mac.Equals(fileMac, StringComparison.CurrentCultureIgnoreCase) && examId.Equals(stuExamId) && stupage == page)
                    {
                        // Because the test is >=, a later file in the listing replaces an earlier
                        // one with the same timestamp, so ties go to the last file found.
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
                return files[index];
            }
            return null;
        }
    }
}
