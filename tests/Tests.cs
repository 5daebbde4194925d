/*
 * xUnit tests drive the store, its database wrapper, the editor dialog, the photo cache and the
 * main window against fresh temporary folders. Items are built with Item and read back with Row in
 * the column order MainWindow uses, so an expected row is the id followed by the eleven values.
 * The assembly attribute turns off parallel runs, so tests execute one at a time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests {
    /// <summary>
    /// Each call makes a new randomly named folder under the temp path, and nothing deletes it.
    /// </summary>
    static string Temp() { var d = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); Directory.CreateDirectory(d); return d; }
    static string Photo(string dir, string name, int w, int h) {
        var f = Path.Combine(dir, name); using (var b = new Bitmap(w, h)) b.Save(f); return f;
    }
    /// <summary>
    /// Eleven values in Store.Fields order, with name, category and scale at indices 0, 1 and 3.
    /// </summary>
    static string[] Item(string name, string category, string scale) => new[] { name, category, "Abrex", scale, "K1", "1250,50", "1800", "2024-05-01", "Nový", "Vitrína", "" };
    static string[] Row(Store s, string id) => s.Db.Rows("SELECT id," + string.Join(",", Store.Fields) + " FROM items WHERE id=?", id)[0];

    [Fact] public void StoreSavesItemWithPhotosAndUpdatesIt() {
        var dir = Temp();
        using (var s = new Store(Path.Combine(dir, "data"))) {
            var v = Item("Škoda 1000 MB", "Auta", "1:43");
            // The source is named IMG.JPG, yet the stored copy gets a 32-digit lowercase hex name
            // ending in .jpg under Root/photos.
            s.Save("a", v, new[] { Photo(dir, "IMG.JPG", 40, 30) }, new string[0]);
            Assert.Equal(new[] { "a" }.Concat(v), Row(s, "a"));
            Assert.Equal("Auta", s.Db.Rows("SELECT name FROM categories")[0][0]);
            var photo = s.Db.Rows("SELECT id,item,file FROM photos").Single();
            Assert.Matches("^[0-9a-f]{32}\\.jpg$", photo[2]);
            Assert.Equal(new[] { photo[0], "a" }, photo.Take(2));
            Assert.True(File.Exists(Path.Combine(s.Root, "photos", photo[2])));
            v[0] = "Tatra 603";
            // Passing the photo id in the removed list drops its row while the item is renamed.
            s.Save("a", v, new string[0], new[] { photo[0] });
            Assert.Equal("Tatra 603", s.Db.Rows("SELECT name FROM items").Single()[0]);
            Assert.Empty(s.Db.Rows("SELECT * FROM photos"));
        }
    }
    [Fact] public void FailedSaveLeavesNoRowAndNoFile() {
        var dir = Temp();
        using (var s = new Store(Path.Combine(dir, "data"))) {
            // The second incoming path does not exist, so Save throws after the first photo may
            // already have been copied. The asserts check that no rows and no copied files remain.
            Assert.ThrowsAny<IOException>(() => s.Save("a", Item("Tatra", "Auta", ""),
                new[] { Photo(dir, "a.png", 10, 10), Path.Combine(dir, "chybi.png") }, new string[0]));
            Assert.Empty(s.Db.Rows("SELECT * FROM items"));
            Assert.Empty(s.Db.Rows("SELECT * FROM photos"));
            Assert.Empty(Directory.GetFiles(Path.Combine(s.Root, "photos")));
        }
    }
    [Fact] public void DbBindsQuotesReportsErrorsAndCascades() {
        using (var s = new Store(Temp())) {
            // The value mixes both quote kinds, a semicolon and a comment marker. Reading it back
            // unchanged shows the ? parameters are bound rather than spliced into the SQL.
            s.Db.Exec("INSERT INTO items(id,name) VALUES(?,?)", "a", "Model 'Praga' \"V3S\"; --");
            Assert.Equal("Model 'Praga' \"V3S\"; --", s.Db.Rows("SELECT name FROM items WHERE id=?", "a")[0][0]);
            Assert.Contains("syntax error", Assert.ThrowsAny<Exception>(() => s.Db.Rows("SELEC name FROM items")).Message);
            s.Db.Exec("INSERT INTO photos VALUES('p','a','p.jpg')");
            // Deleting the item also removes the photo row that points at it.
            s.Db.Exec("DELETE FROM items WHERE id=?", "a");
            Assert.Empty(s.Db.Rows("SELECT * FROM photos"));
        }
    }
    [Fact] public void EditorShowsStoredItemAndSuggestionsAndSavesTrimmedValues() {
        var dir = Temp();
        using (var s = new Store(Path.Combine(dir, "data"))) {
            s.Save("a", Item("Tatra", "Auta", "1:43"), new[] { Photo(dir, "a.png", 10, 10) }, new string[0]);
            s.Save("b", Item("Bez kategorie", "", "1:35"), new string[0], new string[0]);
            var row = Row(s, "a");
            using (var editor = new Editor(s, row)) {
                var table = editor.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<TableLayoutPanel>()).Single();
                // Column 1 of the editor's table holds the eleven field boxes in rows 0 to 10 and
                // the photo list in row 11.
                var boxes = Enumerable.Range(0, 11).Select(i => table.GetControlFromPosition(1, i)).ToArray();
                Assert.Equal(row.Skip(1), boxes.Select(b => b.Text));
                Assert.Equal(s.Db.Rows("SELECT file FROM photos").Select(r => r[0]), ((ListBox)table.GetControlFromPosition(1, 11)).Items.Cast<string>());
                // Item b has an empty category, which is not offered as a suggestion.
                Assert.Equal(new[] { "Auta" }, ((SuggestBox)boxes[1]).Items.Cast<string>());
                // The stored scales 1:43 and 1:35 come first, followed by the remaining preset
                // scales.
                Assert.Equal(new[] { "1:43", "1:35", "1:18", "1:24", "1:32", "1:50", "1:64", "1:72", "1:87", "1:100", "1:144" },
                    ((SuggestBox)boxes[3]).Items.Cast<string>());
                // The form is shown and its messages pumped first, because PerformClick does
                // nothing on a button that cannot be selected, and a hidden button cannot be
                // selected.
                editor.Show(); Application.DoEvents();
                boxes[0].Text = "  Tatra 87  "; boxes[1].Text = "Auta ";
                table.Parent.Parent.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(b => b.Text == "Uložit položku").PerformClick();
                Assert.Equal(DialogResult.OK, editor.DialogResult);
                // Leading and trailing spaces are trimmed from the edited name and category.
                Assert.Equal(new[] { "Tatra 87", "Auta" }.Concat(row.Skip(3)), editor.Values);
            }
        }
    }
    [Fact] public void PhotoCacheFitsHitsMissesAndEvictsLeastRecentlyUsed() {
        var dir = Temp(); var cache = new PhotoCache();
        var a = Photo(dir, "a.png", 400, 300); var b = Photo(dir, "b.png", 400, 300);
        // A 400×300 image fitted into 100×100 scales by 0.25 to 100×75. The second Get with the
        // same path and box is a hit.
        using (var image = cache.Get(a, 100, 100)) Assert.Equal(new Size(100, 75), image.Size);
        cache.Get(a, 100, 100).Dispose();
        Assert.Equal((1, 1), (cache.Loads, cache.Hits));
        Photo(dir, "a.png", 200, 400);
        // Rewriting a.png as 200×400 makes the next Get load again, now at 50×100, instead of
        // serving the old entry.
        using (var image = cache.Get(a, 100, 100)) Assert.Equal(new Size(50, 100), image.Size);
        Assert.Equal(2, cache.Loads);
        // Missing and non-image files give null. Loads ends at 5, which is 2 plus the three later
        // loads of b, so these failures are not counted.
        Assert.Null(cache.Get(Path.Combine(dir, "chybi.png"), 100, 100));
        var bad = Path.Combine(dir, "vadna.jpg"); File.WriteAllText(bad, "není to obrázek"); Assert.Null(cache.Get(bad, 100, 100));
        cache.Get(b, 4000, 4000).Dispose(); // 4000×3000, 48 MB
        cache.Get(a, 100, 100).Dispose();
        cache.Get(b, 3000, 3000).Dispose(); // 27 MB more: the 48 MB entry is the least recently used
        // 64L << 20 is 67,108,864 bytes, and 48,000,000 plus 27,000,000 bytes exceed it. After
        // eviction, the next Get of a is the third hit, while the 4000 request for b must load
        // again as the fifth load.
        Assert.True(cache.Bytes <= 64L << 20);
        cache.Get(a, 100, 100).Dispose(); Assert.Equal(3, cache.Hits);
        cache.Get(b, 4000, 4000).Dispose(); Assert.Equal(5, cache.Loads);
        cache.Dispose();
    }
    [Fact] public void MainWindowListsItemsAndShowsSelectedPhoto() {
        var dir = Temp();
        using (var s = new Store(Path.Combine(dir, "data"))) {
            s.Save("a", Item("Tatra", "Auta", "1:43"), new[] { Photo(dir, "a.png", 400, 300) }, new string[0]);
            s.Save("b", Item("Avia", "Auta", "1:43"), new string[0], new string[0]);
            using (var window = new MainWindow(s)) {
                window.Show(); Application.DoEvents();
                var list = window.Controls.OfType<ListView>().Single();
                // Items are ordered by name, so Avia comes before Tatra.
                Assert.Equal(new[] { "Avia", "Tatra" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                list.Items[1].Selected = true; Application.DoEvents();
                var detail = window.Controls.OfType<BufferedDetail>().Single();
                // Tatra's 400×300 photo fills the 300×225 thumbnail box exactly.
                Assert.Equal(new Size(300, 225), detail.Controls.OfType<PictureBox>().Single().Image.Size);
                window.Close();
            }
        }
    }
}
