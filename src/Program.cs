/*
 * Runs a desktop catalogue of a model collection stored under the user's application-data folder.
 * MainWindow lists the items, opens an Editor dialog to add or change one, and passes its values
 * and photo changes to Store.Save. It then reloads the list and reselects the saved row. Each list
 * item's Tag holds the whole database row, id first, and the detail panel reads that row together
 * with the item's thumbnails from a PhotoCache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

static class Program {
    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        using (var store = new Store(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalsaTia")))
            Application.Run(new MainWindow(store));
    }
}
// Hlavní okno: seznam sbírky, přidání, úprava, smazání a detail vybrané položky s fotografiemi.
sealed class MainWindow : Form {
    Store store;
    ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    BufferedDetail detail = new BufferedDetail { Dock = DockStyle.Right, Width = 350, AutoScroll = true, FlowDirection = FlowDirection.TopDown,
        WrapContents = false, BackColor = Theme.Surface, Padding = new Padding(12) };
    PhotoCache cache = new PhotoCache();
    /// <summary>
    /// Thumbnails handed out by the cache for the shown detail; disposed when the selection changes.
    /// </summary>
    List<Image> shown = new List<Image>();
    public MainWindow(Store store) {
        this.store = store; Text = "JalsaTia";
        ClientSize = new Size(1060, 680); MinimumSize = new Size(760, 480); Font = new Font("Segoe UI", 10);
        // Labels come from Editor.Names with trailing spaces and asterisks cut. Names 0, 1, 2, 3
        // and 6 match row cells 1, 2, 3, 4 and 7 in Reload, because cell 0 holds the id.
        foreach (var i in new[] { 0, 1, 2, 3, 6 }) list.Columns.Add(Editor.Names[i].TrimEnd(' ', '*'), i == 0 ? 230 : 110);
        list.SelectedIndexChanged += (a, b) => ShowDetail();
        // Docked controls are laid out from the last added to the first. The header and toolbar,
        // added later, take the top, the detail panel takes the right edge, and the list, added
        // first, fills the rest.
        Controls.Add(list); Controls.Add(detail);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 61, Padding = new Padding(12), BackColor = Theme.Surface };
        var add = Theme.Button("Nová položka", true); var edit = Theme.Button("Upravit", false); var del = Theme.Button("Smazat", false);
        add.Click += (a, b) => Edit(null);
        EventHandler change = (a, b) => { if (Selected != null) Edit(Selected); };
        edit.Click += change; list.DoubleClick += change;
        del.Click += (a, b) => { var row = Selected;
            if (row == null || MessageBox.Show($"Smazat položku „{row[1]}“?", "Smazat", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // Reload with null selects nothing, so the detail panel empties once the row is gone.
            store.Db.Exec("DELETE FROM items WHERE id=?", row[0]); Reload(null); };
        bar.Controls.Add(add); bar.Controls.Add(edit); bar.Controls.Add(del);
        Controls.Add(bar);
        var header = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Theme.Navy, Padding = new Padding(20, 14, 20, 10) };
        var title = Theme.Label("Sbírka modelů", 19, true); title.ForeColor = Color.White;
        header.Controls.Add(title); Controls.Add(header);
        FormClosed += (a, b) => { foreach (var i in shown) i.Dispose(); cache.Dispose(); };
        Theme.Inputs(this); Theme.Window(this);
        Reload(null);
    }
    string[] Selected => list.SelectedItems.Count == 0 ? null : (string[])list.SelectedItems[0].Tag;
    // row = id, pak pole v pořadí Store.Fields; null znamená novou položku.
    void Edit(string[] row) {
        using (var editor = new Editor(store, row)) {
            if (editor.ShowDialog(this) != DialogResult.OK) return;
            string id = row == null ? Guid.NewGuid().ToString("N") : row[0];
            try { store.Save(id, editor.Values, editor.Incoming, editor.Removed); }
            catch (Exception e) { MessageBox.Show(e.Message, "Uložení"); }
            // Reload runs even after a failed save, so the list shows what is really stored, and
            // it reselects the row by id. A new item's id is a 32-digit hex GUID without hyphens.
            Reload(id);
        }
    }
    void Reload(string id) {
        list.BeginUpdate(); list.Items.Clear();
        foreach (var r in store.Db.Rows("SELECT id," + string.Join(",", Store.Fields) + " FROM items ORDER BY name")) {
            var item = list.Items.Add(new ListViewItem(new[] { r[1], r[2], r[3], r[4], r[7] }) { Tag = r });
            if (r[0] == id) item.Selected = true;
        }
        // ShowDetail is called directly so the panel is rebuilt even when no row ends up selected.
        list.EndUpdate(); ShowDetail();
    }
    void ShowDetail() {
        // Disposing a child also removes it from detail, which is what ends the loop. The
        // thumbnails are disposed only after the picture boxes that showed them are gone.
        detail.SuspendLayout();
        while (detail.Controls.Count > 0) detail.Controls[0].Dispose();
        foreach (var i in shown) i.Dispose();
        shown.Clear();
        var row = Selected;
        if (row != null) {
            var name = Theme.Label(row[1], 15, true); name.MaximumSize = new Size(300, 0); detail.Controls.Add(name);
            // Field i sits at row[i + 1] because row[0] is the id. Starting at 1 skips the name,
            // which is already shown as the title, and empty fields are left out.
            for (int i = 1; i < Editor.Names.Length; i++) if (row[i + 1] != "") {
                var field = Theme.Label(Editor.Names[i] + ": " + row[i + 1], 10); field.MaximumSize = new Size(300, 0); detail.Controls.Add(field); }
            // Stejné pořadí jako v editoru.
            foreach (var p in store.Db.Rows("SELECT file FROM photos WHERE item=? ORDER BY rowid", row[0])) {
                // Each photo is fitted into 300×225. A missing or unreadable file gives null and
                // is skipped.
                var image = cache.Get(Path.Combine(store.Root, "photos", p[0]), 300, 225);
                if (image == null) continue;
                // Recording the thumbnail in shown lets the next rebuild or the closing of the
                // window dispose it.
                shown.Add(image); detail.Controls.Add(new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.AutoSize, Margin = new Padding(4, 8, 4, 4) });
            }
        }
        detail.ResumeLayout();
    }
}
