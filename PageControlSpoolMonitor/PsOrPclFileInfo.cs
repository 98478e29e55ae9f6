/*
 * Reads a printer spool file line by line to pull out the page count, copy count and user name.
 * The constructor picks a line syntax from the job language (PostScript, PCL or PCLXL in plain or
 * XCPT PJL, or EJL) and a number of matching lines to collect. ParseSpoolFile then runs that
 * syntax's handler on each line and stops reading once that many lines have matched. Every handler
 * writes into the shared Pages, Copies and User properties, so a later match overwrites an earlier
 * one. Values never found stay null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PageControlSpoolMonitor
{
    public class PsOrPclFileInfo
    {
        public int? Pages { get; private set; }

        public int? Copies { get; private set; }

        public string User { get; private set; }

        /// <summary>
        /// A language other than the four handled parses nothing, so all three properties stay
        /// null; EJL is matched against the SplSyntaxType key rather than an SPLstrings value.
        /// </summary>
        public PsOrPclFileInfo(string spoolFile, string pjlLang)
        {
            if (pjlLang == SPLstrings.PJL_LANGUAGE_POSTSCRIPT)
            {
                // PostScript allows up to 10 matching lines before reading stops. Because each
                // match overwrites its property, the last value seen among them wins.
                ParseSpoolFile(SplSyntaxType.Postscript, spoolFile, 10);
            }
            else if (pjlLang == SPLstrings.PJL_LANGUAGE_PCLXL || pjlLang == SPLstrings.PJL_LANGUAGE_PCL)
            {
                // Only the second line decides between the XCPT and plain PJL layouts; a file with
                // fewer than two lines is read as plain PJL.
                var line = File.ReadLines(spoolFile).ElementAtOrDefault(1);
                if (line != null && line.Contains("@PJL XCPT"))
                {
                    //PCLXL PJL format
                    ParseSpoolFile(SplSyntaxType.PJL_XCPT, spoolFile, 2);
                }
                else
                {
                    //PCL as chained from HP driver
                    ParseSpoolFile(SplSyntaxType.PJL, spoolFile, 2);
                }

            }
            else if (pjlLang == SplSyntaxType.EJL)
            {
                ParseSpoolFile(SplSyntaxType.EJL, spoolFile, 3);
            }
        }

        /// <summary>
        /// Resets only User, so Pages and Copies from an earlier call survive if they are not found
        /// again. With requiredLines 0 nothing is read, and a negative value never reaches 0, so
        /// the whole file is scanned. An unknown syntax key throws KeyNotFoundException on the
        /// first line read.
        /// </summary>
        public (int? Pages, int? Copies, string User) ParseSpoolFile(string splSyntaxType, string spoolFilePath, int requiredLines)
        {
            this.User = null;
            Dictionary<string, Func<string, bool>> actions = new Dictionary<string, Func<string, bool>>()
            {
                {SplSyntaxType.Postscript, (line) =>
                {
                    // Handlers are tried in order, and the first one that matches ends the chain,
                    // so each line counts at most once toward requiredLines.
                    bool found = false;
                    found = PsCore(line);
                    if (!found)
                    {
                        found = PjlCore(line);
                    }
                    if (!found)
                    {
                        found = PjlXcptCore(line);
                    }
                    return found;
                }
                },
                {SplSyntaxType.PJL, PjlCore },
                {SplSyntaxType.PJL_XCPT, PjlXcptCore },
                {SplSyntaxType.EJL, (item) =>
                    {
                        if (item.Contains("@EJL SET "))
                        {
                            if (item.Contains(" QT="))
                            {
                                // For example, a line "@EJL SET QT=3 DL=..." gives Copies 3. A SET
                                // line without " QT=" falls through and is not counted.
                                Regex reg = new Regex("QT=(\\d+) DL=");
                                var match = reg.Match(item);
                                if (!match.Success)
                                {
                                    return false;
                                }
                                if (int.TryParse(match.Groups[1].Value, out var temp))
                                {
                                    Copies = temp;
                                    return true;
                                }
                            }
                        }
                        else if (item.Contains("@EJL JI USER="))
                        {
                            // The greedy capture stops at the last "\" MACHINE", so a line like
                            // @EJL JI USER="user1" MACHINE="pc1" yields user1.
                            Regex reg = new Regex("@EJL JI USER=\"(.+)\" MACHINE");
                            var match = reg.Match(item);
                            if (!match.Success)
                            {
                                return false;
                            }

                            User = match.Groups[1].Value;
                            return true;
                        }
                        else if (item.Contains("@EJL JI PAGES="))
                        {
                            // Strips the prefix and every quote, then trims. For example, @EJL JI
                            // PAGES="12" gives 12, while any text before the prefix makes the
                            // parse fail.
                            if (int.TryParse(item.Replace("@EJL JI PAGES=\"", "").Replace("\"", "").Trim(), out var temp))
                            {
                                Pages = temp;
                                return true;
                            }
                        }
                        return false;
                        }
                    }
            };

            foreach (var line in File.ReadLines(spoolFilePath))
            {
                // The check runs before the next line is handled, so the line after the last
                // needed match is read but not processed.
                if (requiredLines == 0)
                {
                    break;
                }

                if (actions[splSyntaxType](line))
                {
                    requiredLines--;
                }
            }
            return (this.Pages, this.Copies, User);
        }


        private bool PsCore(string line)
        {
            //%%[Page: 8]%%) =
            if (line.Contains("(%%[Page: "))
            {
                // "(%%[Page: 8]%%) =" becomes "8". Any other text left around the number makes
                // TryParse fail, and the line is then not counted.
                if (int.TryParse(line.Replace("(%%[Page: ", "").Replace("]%%) =", ""), out int pageCount))
                {
                    Pages = pageCount;
                    return true;
                }
            }
            else if (line.Contains("%%Pages: "))
            {
                // "%%Pages: 5" gives 5. A non-numeric value such as "(atend)" fails to parse and
                // leaves Pages unchanged.
                if (int.TryParse(line.Replace("%%Pages: ", ""), out int pageCount))
                {
                    Pages = pageCount;
                    return true;
                }
            }
            else if (line.Contains("%%BeginNonPPDFeature: NumCopies "))
            {
                if (int.TryParse(line.Replace("%%BeginNonPPDFeature: NumCopies ", ""), out int copies))
                {
                    Copies = copies;
                    return true;
                }
            }
            else if (line.Contains("%%For: "))
            {
                // Everything except the marker is kept, including any text before it. The line
                // counts even when the remaining name is empty.
                User = line.Replace("%%For: ", "");
                return true;
            }
            return false;
        }

        private bool PjlCore(string item)
        {
            // The unspaced form is tried first. "@PJL SET QTY=2" gives 2, while "@PJL SET QTY = 3"
            // is handled by the spaced check below.
            if (item.Contains("@PJL SET QTY=") && int.TryParse(item.Replace("@PJL SET QTY=", ""), out int copies))
            {
                Copies = copies;
                return true;
            }
            if (item.Contains("@PJL SET QTY = "))
            {
                if (int.TryParse(item.Replace("@PJL SET QTY = ", ""), out int spacedCopies))
                {
                    Copies = spacedCopies;
                    return true;
                }
            }
            else if (item.Contains("@PJL SET USERNAME = \""))
            {
                // All quotes are removed, so @PJL SET USERNAME = "name" yields name.
                User = item.Replace("@PJL SET USERNAME = \"", "").Replace("\"", "");
                return true;
            }
            else if (item.Contains("@PJL XJAUSERNAME = \""))
            {
                User = item.Replace("@PJL XJAUSERNAME = \"", "").Replace("\"", "");
                return true;
            }
            return false;
        }


        private bool PjlXcptCore(string item)
        {
            if (item.Contains("<copies syntax=\"integer\">"))
            {
                // A line "@PJL XCPT \t<copies syntax=\"integer\">2</copies>" is reduced to "2" by
                // removing the tags and the prefix, then trimming.
                if (int.TryParse(item.Replace("<copies syntax=\"integer\">", "").Replace("</copies>", "").Replace("@PJL XCPT \t", "").Trim(), out int copies))
                {
                    Copies = copies;
                    return true;
                }
            }
            else if (item.Contains("<job-originating-user-name syntax=\"name\" xml:space=\"preserve\">"))
            {
                // The user value is the element text after the opening tag, closing tag and "@PJL
                // XCPT" plus tab prefix are removed and the result is trimmed.
                var user = item.Replace("<job-originating-user-name syntax=\"name\" xml:space=\"preserve\">", "");
                user = user.Replace("</job-originating-user-name>", "");
                user = user.Replace("@PJL XCPT \t", "");
                user = user.Trim();
                User = user;
                return true;
            }

            return false;
        }

    }
}
