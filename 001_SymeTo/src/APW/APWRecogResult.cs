/*
 * One recognised answer with its action type, recognised text, expected answer, pass flag and
 * score; IsQuestionType is true only for Text and TextOld.
 */
namespace SymeTo.APW
{
    public class APWRecogResult
    {
        public APWFile.APWActionType actionType;
        public string recogResult;
        public string ans;
        public bool bPass;
        public ushort score;
        public ushort scoreWeight;

        public bool IsQuestionType()
        {
            if (actionType == APWFile.APWActionType.APWActionTypeText || actionType == APWFile.APWActionType.APWActionTypeTextOld)
            {
                return true;
            }
            return false;
        }
    }
}
