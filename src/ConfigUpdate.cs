using System;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TView
{
    public class ConfigUpdate
    {
        /*
         * filePath = file path to the config file that we will be adding/changing a setting in
         * searchText = the setting from the config file thats being searched for. For example "<add key="CellWrapText" value="\b\w+\b"/>"
         * replaceText = the text that you would like to replace the setting you are searching for. Such as "<add key="CellWrapText" value="ANY"/>"
         */
      
        public static void ReplaceInFile(string filePath, string searchText, string replaceText)
        {
            StreamReader reader = new StreamReader(filePath);
            string content = reader.ReadToEnd();
            reader.Close();

            // searchText is a regular expression, so regex metacharacters in a literal setting
            // must be escaped. Every match in the file is replaced, not only the first.
            content = Regex.Replace(content, searchText, replaceText);

            // The file is rewritten in place. Losing the content if the write fails partway is
            // possible because no temporary copy is made.
            StreamWriter writer = new StreamWriter(filePath);
            writer.Write(content);
            writer.Close();
        }
    }
}
