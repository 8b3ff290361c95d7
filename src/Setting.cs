/*
 * Loads four connection values from setting.ini. Lines without '=' are skipped, and names and
 * values are trimmed. Names other than the four are ignored, a repeated name keeps its last value,
 * and a field that is never set stays null.
 */
using System.IO;

namespace FaceManagement
{
    class Setting
    {
        public string mainip;
        public string mainsc;
        public string mainid;
        public string mainpw;

        // Fills the fields from the name=value lines of setting.ini in the current directory.
        public void read()
        {
            foreach (string line in File.ReadAllLines("setting.ini"))
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string name = line.Substring(0, eq).Trim();
                // Only the first '=' splits the line, so a value may itself contain '='.
                string value = line.Substring(eq + 1).Trim();
                if (name == "mainip") mainip = value;
                if (name == "mainsc") mainsc = value;
                if (name == "mainid") mainid = value;
                if (name == "mainpw") mainpw = value;
            }
        }
    }
}
