using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace getexifmap.Tests
{
	// Raises the form's own drag events, as a drag from the desktop does.
	class DropForm : Form1
	{
		public DragDropEffects EnterEffect(IDataObject data)
		{
			// Allowed effects are All and the starting effect is None, so the returned Effect is
			// whatever the form's drag-enter handler sets.
			DragEventArgs e = new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
			OnDragEnter(e);
			return e.Effect;
		}

		public string[] Drop(params string[] photos)
		{
			// Photos resolve under the data folder beside the test assembly, because the current
			// directory is the temporary one.
			string[] paths = photos.Select(p => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", p)).ToArray();
			OnDragDrop(new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.All, DragDropEffects.None));
			return Items();
		}

		public string[] Items()
		{
			// Looks the list box up by its control name, and the cast requires every item to be a
			// string.
			return ((ListBox)Controls["Information"]).Items.Cast<string>().ToArray();
		}
	}

	// Every test works in an empty temporary directory. Under Mono, Process.Start of the map's
	// address runs the file at that address taken as a path, so the browser stand-in is an
	// executable placed there that leaves a ".opened" file beside itself; any other address throws.
	public class Form1Tests : IDisposable
	{
		const string Prompt = "GPS情報が含まれたJPEGファイルをドロップしてください。";
		const string NoPosition = "** GPS位置情報はありません。**";
		const string Map = "http:/maps.google.co.jp/?q=";
		readonly string home = Environment.CurrentDirectory;
		readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public Form1Tests()
		{
			// Cutting Map at its last '/' gives "http:/maps.google.co.jp", so that directory
			// exists under dir and the relative path Map plus query can be written.
			Directory.CreateDirectory(dir + "/" + Map.Substring(0, Map.LastIndexOf('/')));
			Environment.CurrentDirectory = dir;
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = home;
			Directory.Delete(dir, true);
		}

		static void Browser(string query)
		{
			// $0 is the script's own path, so the marker lands beside it.
			File.WriteAllText(Map + query, "#!/bin/sh\ntouch \"$0.opened\"\n");
			Process.Start(new ProcessStartInfo("chmod", "+x " + Map + query) { UseShellExecute = false }).WaitForExit();
		}

		static void Opened(string query)
		{
			// Polls up to 100 times at 100 ms, about ten seconds, since the started process runs
			// independently of the test.
			for (int i = 0; i < 100 && !File.Exists(Map + query + ".opened"); i++) Thread.Sleep(100);
			Assert.True(File.Exists(Map + query + ".opened"), query);
		}

		[Fact]
		public void StartsWithTitleAndPrompt()
		{
			DropForm form = new DropForm();
			Assert.Equal("JPEG[GPS]MAP", form.Text);
			Assert.Equal(new[] { Prompt }, form.Items());
		}

		[Fact]
		public void DragEnterAcceptsOnlyFiles()
		{
			DropForm form = new DropForm();
			Assert.Equal(DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Scroll, form.EnterEffect(new DataObject(DataFormats.FileDrop, new[] { "a.jpg" })));
			Assert.Equal(DragDropEffects.None, form.EnterEffect(new DataObject(DataFormats.Text, "a.jpg")));
		}

		[Fact]
		public void ListsTagsAndOpensMap()
		{
			Browser("35.675000,139.762500");
			// north.jpg also holds a six-pair ReferenceBlackWhite, longer than eight words.
			string[] items = new DropForm().Drop("north.jpg");
			foreach (string line in new[] { "メーカー: Canon", "機種: EOS 5D", "撮影日時: 2026:12:01 10:00:00", "Fナンバー: 2.8", "レンズ焦点距離: 50",
				"実効画像幅: 16", "バージョン: 2.2.0.0", "緯度: N", "経度: E", "緯度: 35.675000 [35/1  40/1  30/1]",
				"経度: 139.762500 [139/1  45/1  45/1]", "測地系: WGS-84" })
				Assert.Contains(line, items);
			Opened("35.675000,139.762500");
		}

		[Fact]
		public void SignsArePerFileAndEachDropReplacesTheListing()
		{
			Browser("-33.868800,-151.209300");
			Browser("35.675000,139.762500");
			string[] items = new DropForm().Drop("south.jpg", "note.txt", "north.jpg");
			Opened("-33.868800,-151.209300");
			Opened("35.675000,139.762500");
			Assert.DoesNotContain(Prompt, items);
			// Only the two JPEGs are listed by path, while note.txt contributes a line naming it.
			Assert.Equal(2, items.Count(i => i.StartsWith("ファイルパス: ")));
			Assert.Contains(items, i => i.Contains("note.txt: "));
		}

		[Fact]
		public void NoPositionOpensNoMap()
		{
			DropForm form = new DropForm();
			// The same form is reused, so the second drop's listing must replace the first.
			Assert.Equal(NoPosition, form.Drop("nogps.jpg").Last());
			string[] items = form.Drop("zeroden.jpg");
			Assert.Contains("緯度:  []", items);
			Assert.Equal(NoPosition, items.Last());
		}

		[Fact]
		public void ListsRationalPartsOfTwoToThe31OrMore()
		{
			Assert.Contains("レンズ焦点距離: 3", new DropForm().Drop("nogps.jpg"));
		}
	}
}
