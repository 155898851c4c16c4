/*
 * Plain data holders for exam upload extension data: a name and a list of details, each with
 * content text, a correct flag and a score.
 */
using SymeTo.LiteDB;
using System.Collections.Generic;
using evvoria;

namespace SymeTo.NetworkModel
{
    public class ExamUploadExtDetail
    {
        public string content;
        public bool correct;
        public int score;
        public ExamUploadExtDetail(string content, bool correct, int score)
        {
            this.content = content;
            this.correct = correct;
            this.score = score;
        }
    }
    /// <summary>
    /// detail and name start out null until a caller sets them.
    /// </summary>
    public class ExamUploadExt
    {
        public List<ExamUploadExtDetail> detail;
        public string name;
    }
}
