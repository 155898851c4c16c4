namespace SymeTo.APW
{
    /// <summary>
    /// What one box of an answer sheet asks for; APWUtil fills the fields its action type carries.
    /// </summary>
    public class APWAction
    {
        public ushort actionType;
        public ushort actionTextAudioCnt;
        public ushort actionTextPlayType;
        public ushort actionTextPlayTimes;
        public ushort actionScore;
        public APWPageInfo.APWActionTextProperty actionTextProperty;
        public uint actionTextLen;
        public string actionTextContent;
        public ushort actionGroupNum;
        public ushort actionQuesNum;
        public ushort actionQuesType;
    }
}
