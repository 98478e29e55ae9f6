/*
 * Holds user-facing text: UIMessage pairs a message with a Muteable flag, and UIMessages.UiStrings
 * maps error codes such as CONNEXP and AUTHERROR to display strings.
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
        public static Dictionary<string, string> UiStrings = new Dictionary<string, string>()
        {
            {"CONNEXP","Szerver elérési hiba"},
            {"AUTHERROR","Jelszó, vagy licensz hiba!" }
        };
    }
}
