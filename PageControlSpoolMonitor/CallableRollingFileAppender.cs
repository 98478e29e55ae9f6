/*
 * Extends the log4net rolling file appender so that raising Program.RollEvent forces a rollover.
 * Roll only sets a flag; the next append then closes the file, renames the rolled files, opens a
 * fresh file and clears the flag. Otherwise the base size or date checks apply.
 */
namespace PageControlSpoolMonitor
{
    using System;
    using log4net.Appender;

    public class CallableRollingFileAppender : RollingFileAppender
    {
        public CallableRollingFileAppender()
        {
            Program.RollEvent += Roll;
        }
        public void Roll(Object sender, EventArgs e)
        {
            this.rollBeforeNextAppend = true;
        }

        public bool rollBeforeNextAppend { get; set; }

        protected override void AdjustFileBeforeAppend()
        {
            if (this.rollBeforeNextAppend == true)
            {
                this.CloseFile();
                this.RollOverRenameFiles(File);

                // Open new file
                this.SafeOpenFile(File, false);
                this.rollBeforeNextAppend = false;
            }
            else
            {
                base.AdjustFileBeforeAppend();
            }
        }
    }
}
