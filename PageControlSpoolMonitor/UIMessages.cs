/*
 * UIMessage pairs text with a Muteable flag; UIMessages maps short error codes to Hungarian
 * display strings, and looking up an absent code throws.
 */
using System.Collections.Generic;

namespace PageControlSpoolMonitor
{
    public class UIMessage
    {
        public string Message { get; set; }

        public bool Muteable { get; set; }
    }
    public class UIMessages
    {
        public static Dictionary<string, string> UiStrings = new Dictionary<string, string>
        {
            {"CONNEXP", "Szerver elérési hiba" },
            {"AUTHERROR", "Jelszó, vagy licensz hiba!" }
        };
    }
}
