/*
 * Builds the Windows Forms pieces for editing collection items. The editor dialog combines plain
 * text boxes with suggestion combo boxes whose choices come from the store's database, and it
 * keeps a list of photos. The file also holds a flicker-reducing panel, a size-bounded
 * most-recently-used cache of scaled bitmaps, and shared styling helpers. The editor reads a row
 * whose index 0 is the item id and whose fields start at index 1. On save it leaves trimmed
 * Values, Incoming file paths and Removed photo ids for its caller, without writing anything
 * itself. The cache hands out clones, so callers own and dispose what they receive, while its own
 * bitmaps live until eviction or Clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

class Editor : Form {
    /// <summary>
    /// Filled by the save handler with the trimmed text of every box in Names order. It is assigned
    /// before validation, so a rejected save also leaves it set, and only DialogResult OK marks a
    /// checked one.
    /// </summary>
    public string[] Values;
    /// <summary>
    /// The position in this array is the field index used for boxes, Store.Fields and row[i + 1].
    /// The fixed indexes below rely on it: 5 and 6 are prices, 7 is the date and 10 is the note.
    /// </summary>
    public static readonly string[] Names = { "Název *", "Kategorie", "Výrobce", "Měřítko", "Katalogové číslo", "Pořizovací cena (Kč)",
            "Aktuální hodnota (Kč)", "Datum (RRRR-MM-DD)", "Stav", "Umístění", "Poznámka" };

    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        // BeginInvoke proběhne až po kompletním vykreslení okna; dřív by Windows ovladač vrátily zpět na první pole.
        BeginInvoke(new Action(() => {
            // Okno mohlo být před dokreslením uzavřeno; poté už nelze na odpojené ovladače sahat.
            if (IsDisposed) return;
            ActiveControl = boxes[0];
            boxes[0].Focus();
            var text = boxes[0] as TextBox;
            // Puts the caret after the existing name instead of leaving the whole text selected.
            if (text != null) text.Select(text.TextLength, 0);
            // Drops any text selection left in the suggestion boxes so their values are not
            // overwritten by the first keystroke.
            foreach (var b in boxes.OfType<SuggestBox>()) b.ClearSelection();
        }));
    }
    /// <summary>
    /// Incoming holds full paths of newly picked files, and Removed holds database ids of existing
    /// photos the user took out.
    /// </summary>
    public List<string> Incoming = new List<string>(), Removed = new List<string>();
    Control[] boxes = new Control[Names.Length];
    ListBox photos = new ListBox();
    /// <summary>
    /// Kept index-aligned with photos.Items. Existing photos store their database id, and new ones
    /// store "@" plus the path so removal can tell the two apart.
    /// </summary>
    List<string> photoIds = new List<string>();
    public Editor(Store store, string[] row) {
        // A null row means a new item, with every box starting empty.
        Text = row == null ? "Nová položka • JalsaTia" : "Upravit položku • JalsaTia";
        ClientSize = new Size(710, 730); MinimumSize = new Size(620, 660); StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10); BackColor = Theme.Pale; ForeColor = Theme.Ink;
        var header = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Theme.Navy, Padding = new Padding(20, 14, 20, 10) };
        var title = Theme.Label(row == null ? "Přidat do sbírky" : "Upravit položku", 19, true);
        title.ForeColor = Color.White;
        header.Controls.Add(title);
        Controls.Add(header);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 61,
            FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12), BackColor = Theme.Surface };
        var save = Theme.Button("Uložit položku", false); save.BackColor = Theme.Blue; save.ForeColor = Theme.DarkText;
        var cancel = Theme.Button("Zrušit", false); cancel.DialogResult = DialogResult.Cancel;
        bottom.Controls.Add(save); bottom.Controls.Add(cancel);
        Controls.Add(bottom); CancelButton = cancel;
        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20, 12, 20, 16) };
        Controls.Add(panel);
        // Docking is applied in reverse z-order, so bringing the Fill panel to the front makes it
        // take only the space the header and bottom bar leave.
        panel.BringToFront();
        var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2,
            BackColor = Theme.Surface, Padding = new Padding(12) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.Controls.Add(table);
        for (int i = 0; i < boxes.Length; i++) {
            // Kategorie, výrobce, měřítko a stav se doplňují podle hodnot ve sbírce.
            if (new[] { 1, 2, 3, 8 }.Contains(i)) {
                var sb = new SuggestBox(); var field = Store.Fields[i];
                // Suggests the distinct non-empty values already stored for this field.
                IEnumerable<string> options = store.Db.Rows($"SELECT DISTINCT {field} FROM items WHERE {field}<>''")
                    .Select(r => r[0]);
                // Category names from their own table are added too, and SetOptions removes any
                // repeats.
                if (i == 1) options = options.Concat(store.Db.Rows("SELECT name FROM categories").Select(r => r[0]));
                if (i == 3) options = options.Concat(new[] { "1:18", "1:24", "1:32", "1:43", "1:50", "1:64", "1:72",
                    "1:87", "1:100", "1:144" });
                if (i == 8) options = options.Concat(new[] { "Nový", "Vystavený", "Použitý", "Poškozený", "K opravě" });
                sb.SetOptions(options);
                boxes[i] = sb;
            } else boxes[i] = new TextBox();
            // For example, box 0 (the name) reads row[1], because row[0] is the id.
            boxes[i].Text = row == null ? "" : row[i + 1];
            boxes[i].Dock = DockStyle.Fill; boxes[i].Margin = new Padding(4, 4, 4, 7);
            // Index 10 is never among 1, 2, 3 and 8, so this box is always a TextBox and the cast
            // holds.
            if (i == 10) { var note = (TextBox)boxes[i]; note.Multiline = true; note.Height = 68;
                note.ScrollBars = ScrollBars.Vertical; }
            table.Controls.Add(Theme.Label(Names[i], 10), 0, i);
            table.Controls.Add(boxes[i], 1, i);
        }
        photos.Height = 95; photos.Dock = DockStyle.Fill;
        photos.SelectionMode = SelectionMode.MultiExtended; photos.BorderStyle = BorderStyle.FixedSingle;
        table.Controls.Add(Theme.Label("Fotografie", 10), 0, 11);
        table.Controls.Add(photos, 1, 11);
        // Photos are ordered by rowid, so the list shows them in insertion order, with photoIds
        // matching each line.
        if (row != null) foreach (var p in store.Db.Rows($"SELECT id,file FROM photos WHERE item={DB.Quote(row[0])} ORDER BY rowid")) {
            photoIds.Add(p[0]); photos.Items.Add(p[1]);
        }
        var pbar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        var add = Theme.Button("+ Přidat fotografie", false);
        var rem = Theme.Button("Odebrat vybrané", false);
        pbar.Controls.Add(add); pbar.Controls.Add(rem);
        table.Controls.Add(pbar, 1, 12);
        add.Click += (a, b) => {
            try { using (var d = new OpenFileDialog { Filter = "Fotografie|*.jpg;*.jpeg;*.png;*.bmp;*.gif", Multiselect = true })
                if (d.ShowDialog() == DialogResult.OK) foreach (var f in d.FileNames) {
                    // Nečitelný soubor se nepřijme; zbylé vybrané soubory se pak už nepřidají.
                    using (var image = Image.FromFile(f)) { }
                    // Picking pics\a.jpg adds "pics\a.jpg" to Incoming, "@pics\a.jpg" to photoIds
                    // and "a.jpg" to the list.
                    Incoming.Add(f); photoIds.Add("@" + f); photos.Items.Add(Path.GetFileName(f)); }
            } catch (Exception e) { MessageBox.Show(e.Message, "Fotografie"); }
        };
        // Indexes are snapshotted and handled from highest to lowest, so each RemoveAt leaves the
        // lower selected positions where they were.
        rem.Click += (a, b) => { foreach (var i in photos.SelectedIndices.Cast<int>().OrderByDescending(x => x).ToArray()) {
            // A new photo is simply withdrawn from Incoming. If the same file was picked twice,
            // each removal drops one of its two entries.
            var id = photoIds[i]; if (id.StartsWith("@")) Incoming.Remove(id.Substring(1)); else Removed.Add(id);
            photoIds.RemoveAt(i); photos.Items.RemoveAt(i);
        } };
        save.Click += (a, b) => {
            Values = boxes.Select(x => x.Text.Trim()).ToArray();
            if (Values[0] == "") { MessageBox.Show("Vyplňte název."); boxes[0].Focus(); return; }
            // Neplatné číslo se při uložení ukáže na přesném místě; staré databázové hodnoty se tak nekazí tiše.
            for (int price = 5; price <= 6; price++) if (Values[price] != "" && (!decimal.TryParse(Values[price],
                NumberStyles.Number, CultureInfo.GetCultureInfo("cs-CZ"), out var amount) || amount < 0)) {
                MessageBox.Show("Cena musí být nezáporné číslo, například 1250,50."); boxes[price].Focus(); return; }
            // The exact pattern rejects a value with a one-digit month or day, as well as
            // impossible calendar days.
            if (Values[7] != "" && !DateTime.TryParseExact(Values[7], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _)) { MessageBox.Show("Datum zadejte jako RRRR-MM-DD."); boxes[7].Focus(); return; }
            DialogResult = DialogResult.OK; Close();
        };
        Theme.Inputs(this); Theme.Window(this);
    }
}
/// <summary>
/// Panel that paints through a back buffer and sets an extra extended window style on creation to
/// reduce flicker while its contents are rebuilt.
/// </summary>
sealed class BufferedDetail : FlowLayoutPanel {
    public BufferedDetail() {
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override CreateParams CreateParams {
        get { var p = base.CreateParams; p.ExStyle |= 0x02000000; return p; }
    }
}
// Vyrovnávací paměť drží jen nedávno zobrazené zmenšené bitmapy do 64 MB.
sealed class PhotoCache : IDisposable {
    /// <summary>
    /// 64 &lt;&lt; 20 = 67,108,864 bytes.
    /// </summary>
    const long Limit = 64L << 20;
    /// <summary>
    /// The dictionary finds entries by key. The linked list keeps recency, with the most recently
    /// used entry first and the eviction candidate last.
    /// </summary>
    readonly Dictionary<string, LinkedListNode<Entry>> entries = new Dictionary<string, LinkedListNode<Entry>>();
    readonly LinkedList<Entry> lru = new LinkedList<Entry>();
    /// <summary>
    /// Loads counts decodes from disk, and Hits counts requests served from memory.
    /// </summary>
    long bytes; internal int Loads, Hits;
    internal long Bytes { get { return bytes; } }
    public Image Get(string path, int width, int height) {
        try { var info = new FileInfo(path); if (!info.Exists) return null;
            // The key includes write time, file length and requested size, so an edited file or
            // another size yields a new entry. The old entry stays until it is evicted.
            string key = path + "|" + info.LastWriteTimeUtc.Ticks + "|" + info.Length + "|" + width + "x" + height;
            if (entries.TryGetValue(key, out var node)) { lru.Remove(node); lru.AddFirst(node); Hits++;
                // A clone is returned so the caller can dispose it without touching the cached
                // bitmap.
                return (Image)node.Value.Image.Clone(); }
            Bitmap bitmap;
            using (var source = Image.FromFile(path)) {
                // Fits the image inside the box while keeping its aspect ratio. For example,
                // 4000x3000 into 200x200 gives min(0.05, 0.0667) = 0.05, so the result is 200x150.
                // Smaller images are enlarged.
                double scale = Math.Min(width / (double)source.Width, height / (double)source.Height);
                bitmap = new Bitmap(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)));
                using (var graphics = Graphics.FromImage(bitmap)) { graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(source, 0, 0, bitmap.Width, bitmap.Height); }
            }
            Loads++;
            // The size estimate assumes 4 bytes per pixel, so 200x150 counts as 120,000 bytes.
            var entry = new Entry { Key = key, Image = bitmap, Bytes = (long)bitmap.Width * bitmap.Height * 4 };
            node = lru.AddFirst(entry); entries.Add(key, node); bytes += entry.Bytes;
            while (bytes > Limit && lru.Count > 1) { var last = lru.Last; bytes -= last.Value.Bytes; entries.Remove(last.Value.Key);
                lru.RemoveLast(); last.Value.Image.Dispose(); }
            return (Image)bitmap.Clone();
        } catch (ArgumentException) { return null; } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
        // GDI+ hlásí poškozený nebo neznámý formát obrázku jako OutOfMemoryException.
        catch (OutOfMemoryException) { return null; }
    }
    /// <summary>
    /// Disposes every cached bitmap and resets the byte total to zero.
    /// </summary>
    public void Clear() { foreach (var item in lru) item.Image.Dispose(); entries.Clear(); lru.Clear(); bytes = 0; }
    public void Dispose() { Clear(); }
    sealed class Entry { public string Key; public Bitmap Image; public long Bytes; }
}
// Společný vzhled oken: barvy, popisky, tlačítka a vstupní pole.
static class Theme {
    public static readonly Color Pale = Color.FromArgb(243, 245, 249), Ink = Color.FromArgb(33, 37, 46), Navy = Color.FromArgb(27, 45, 79),
        Surface = Color.White, Blue = Color.FromArgb(150, 196, 245), DarkText = Color.FromArgb(16, 33, 61);
    public static Label Label(string text, float size, bool bold = false) {
        return new Label { Text = text, AutoSize = true, Margin = new Padding(4, 7, 4, 4),
            Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) };
    }
    public static Button Button(string text, bool accent) {
        var b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Padding = new Padding(8, 2, 8, 2),
            BackColor = accent ? Blue : Surface, ForeColor = accent ? DarkText : Ink };
        b.FlatAppearance.BorderColor = Color.FromArgb(190, 198, 212);
        return b;
    }
    public static void Inputs(Control c) {
        // Walks the whole control tree recursively, so it only styles controls that already exist
        // when it is called.
        foreach (Control x in c.Controls) { if (x is TextBoxBase || x is ListControl) { x.BackColor = Color.White; x.ForeColor = Ink; } Inputs(x); }
    }
    public static void Window(Form f) { f.ShowIcon = false; f.BackColor = Pale; f.ForeColor = Ink; }
}
// Upravitelné pole s nabídkou hodnot, které už ve sbírce jsou.
sealed class SuggestBox : ComboBox {
    /// <summary>
    /// Suggestions come from Items, so SetOptions must run before typing shows anything.
    /// </summary>
    public SuggestBox() { DropDownStyle = ComboBoxStyle.DropDown; AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        AutoCompleteSource = AutoCompleteSource.ListItems; }
    public void SetOptions(IEnumerable<string> options) {
        // Empty strings and exact duplicates are dropped, keeping the first occurrence of each
        // value in its original order.
        Items.Clear(); Items.AddRange(options.Where(o => o != "").Distinct().ToArray<object>());
    }
    public void ClearSelection() { SelectionLength = 0; }
}
