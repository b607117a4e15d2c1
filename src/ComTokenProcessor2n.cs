/*
 * Walks a DeviceComVersion2nTokens source one line at a time. Each NextTokenLine call advances
 * CurrentLine and rebuilds currentTokens and currentTokenCount from that line's tokens, with blank
 * ones dropped.
 */
using System.Collections.Generic;

namespace TView
{
    class ComTokenProcessor2n
    {
        #region Fields
        public int CurrentLine { get; private set; }
        public List<string> currentTokens;
        private DeviceComVersion2nTokens tokens;
        public int currentTokenCount { get; private set; }
        #endregion

        public ComTokenProcessor2n(DeviceComVersion2nTokens tokens)
        {
            this.tokens = tokens;
            CurrentLine = -1;
        }

        public void NextTokenLine()
        {
            CurrentLine++;
            // A new list is made on each call, so a list taken from an earlier line keeps its old
            // tokens.
            currentTokens = new List<string>();
            currentTokenCount = tokens.NumTokens(CurrentLine);
            foreach(string t in tokens.GetTokens(CurrentLine))
            {
                if(string.IsNullOrWhiteSpace(t))
                {
                    // The count starts at NumTokens and drops by one for each blank token skipped,
                    // so 4 tokens with one blank leave 3.
                    currentTokenCount--;
                    continue;
                }
                currentTokens.Add(t);
            }
        }
    }
}
