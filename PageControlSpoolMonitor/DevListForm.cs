/*
 * Shows the printer table in a grid and turns a change to the Monitored box or the Service id into
 * one DeviceMgmt call. LoadEntries fills the rows and stores each entry object in its row's Tag.
 * Grid_CellValueChanged reads that entry back, so it can send the whole entry rather than rebuild
 * it from the cells. While Program.ToogleLock is set, an edit is not sent; the table is reloaded
 * instead. The loading flag keeps value changes made during a reload from being treated as edits.
 */
using System;
using System.Windows.Forms;

namespace PageControlSpoolMonitor
{
    /// <summary>
    /// The device list: each printer with its monitored flag, service id and Windows status. A
    /// change goes through DeviceMgmt, then the list reloads and Program brings its monitors in
    /// line.
    /// </summary>
    class DevListForm : Form
    {
        private readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        /// <summary>
        /// True only while LoadEntries refills the grid, so Grid_CellValueChanged ignores any value
        /// change made during a reload.
        /// </summary>
        private bool loading;

        public DevListForm()
        {
            Text = "Page Control Spool Monitor";
            Width = 640;
            Height = 360;
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "devName", HeaderText = "Printer", ReadOnly = true });
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "status", HeaderText = "Monitored" });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "serviceId", HeaderText = "Service id" });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "winConnectionStatus", HeaderText = "Windows status", ReadOnly = true });
            grid.CellContentClick += (s, e) =>
            {
                // A check box cell commits its value only when the cell is left. Ending the edit
                // on the click makes CellValueChanged fire at once, so one click toggles the
                // device.
                if (e.RowIndex >= 0 && grid.Columns[e.ColumnIndex].Name == "status")
                    grid.EndEdit();
            };
            grid.CellValueChanged += Grid_CellValueChanged;
            Controls.Add(grid);
            // Entries are read when the form is first shown. A closed form is disposed and
            // Program.ShowDevList then makes a new one, so each opening reads the table afresh.
            Load += (s, e) => LoadEntries();
        }

        private void LoadEntries()
        {
            loading = true;
            grid.Rows.Clear();
            foreach (devListFormEntry entry in DeviceMgmt.GetDevListFormEntries(true))
            {
                int i = grid.Rows.Add(entry.devName, entry.status, entry.serviceId, entry.winConnectionStatus);
                grid.Rows[i].Tag = entry;
            }
            loading = false;
        }

        private async void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (loading || e.RowIndex < 0)
                return;
            var entry = (devListFormEntry)grid.Rows[e.RowIndex].Tag;
            object value = grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
            string column = grid.Columns[e.ColumnIndex].Name;

            // A toggle or sync is still running: the change is refused and the row reverts.
            if (Program.ToogleLock)
            {
                // The reload is queued with BeginInvoke so it runs after the grid has left this
                // event. Reloading writes back the stored value, which is what reverts the row.
                BeginInvoke((Action)LoadEntries);
                return;
            }

            EprcAPI.ToogleSpoolsDeviceMgmtResponse resp;
            // Only these two columns can be edited; a change in any other column returns without a
            // call.
            if (column == "status")
                resp = await DeviceMgmt.ToggleDeviceAsync(entry, (bool)value);
            else if (column == "serviceId")
                resp = await DeviceMgmt.SetServiceIdAsync(entry, (string)value ?? "");
            else
                return;

            // Any result other than OK shows badresult. The list reloads either way, so the grid
            // shows what DeviceMgmt stored rather than what was typed.
            if (resp.result != "OK")
                MessageBox.Show(this, resp.badresult, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            LoadEntries();
            // Program answers this event by running SyncMonitors on the UI thread, which starts or
            // stops the monitor for this printer.
            Program.CallLocalDbChangedEvent(this, entry.devName + " changed in the device list");
        }
    }
}
