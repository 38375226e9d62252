/*
 * Lists EXIF details of image files dropped onto the window and, when a file yields both latitude
 * and longitude, passes a Google Maps query for that point to Process.Start. Drops on the list box
 * are forwarded to the form's handlers, so both surfaces behave the same. For each file, the drop
 * handler decodes each property item by its EXIF type and matches its id against one of three
 * label tables. Latitude and longitude are converted from degree, minute and second rationals to
 * decimal degrees, and are given a minus sign from the reference tags.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text;

namespace getexifmap
{
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox Information;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Pairs a numeric EXIF tag id with the label shown in the list; lookups are linear scans
		/// that stop at the first matching id.
		/// </summary>
		public struct tags
		{
			public int id;
			public string tagname;

			public tags(int id,string tagname)
				{
					this.id = id;
					this.tagname = tagname;
				}
		}

		/// <summary>
		/// Labels for ASCII items. The entries for ids 1 and 3 are never matched here, because the
		/// drop handler handles those ids before it scans this table.
		/// </summary>
		private tags[] tag2table = new tags[] {
				new tags(1,"緯度"),
				new tags(3,"経度"),
				new tags(18,"測地系"),
				new tags(270,"ファイル"),		// ファイルのコメント
				new tags(271,"メーカー"),
				new tags(272,"機種"),
				new tags(306,"修正日時"),
				new tags(36867,"撮影日時"),
				new tags(36868,"ディジタル化日時")
							};

		/// <summary>
		/// Labels for RATIONAL items; each is shown as its first numerator divided by its first
		/// denominator.
		/// </summary>
		private tags[] tag5table = new tags[]{
				new tags(282,"画面幅解像度"),
				new tags(283,"画面高解像度"),
				new tags(33437,"Fナンバー"),
				new tags(37378,"絞り値"),
				new tags(37381,"レンズ最少F値"),
				new tags(37382,"被写体距離"),
				new tags(37386,"レンズ焦点距離")
							};

		private tags[] tag4table = new tags[]{
				new tags(40962,"実効画像幅"),
				new tags(40963,"実行画像高さ")
							 };

		public Form1()
		{
			components = null;
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。コード エディタでこのメソッドの内容を
		/// 変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.Information = new System.Windows.Forms.ListBox();
			this.SuspendLayout();
			// 
			// Information
			// 
			this.Information.AllowDrop = true;
			this.Information.ItemHeight = 12;
			this.Information.Location = new System.Drawing.Point(0, 0);
			this.Information.Name = "Information";
			this.Information.Size = new System.Drawing.Size(1024, 760);
			this.Information.TabIndex = 0;
			this.Information.DragDrop += new System.Windows.Forms.DragEventHandler(this.Information_DragDrop);
			this.Information.DragEnter += new System.Windows.Forms.DragEventHandler(this.Information_DragEnter);
			// 
			// Form1
			// 
			this.AllowDrop = true;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(416, 310);
			this.Controls.Add(this.Information);
			this.Name = "Form1";
			this.Text = "JPEG[GPS]MAP";
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.Form1_DragDrop);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.Form1_DragEnter);
			this.ResumeLayout(false);
			this.Information.Items.Add("GPS情報が含まれたJPEGファイルをドロップしてください。");
		}

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new Form1());
		}

		/// <summary>
		/// Assembles four consecutive entries, lowest first, into an unsigned value, keeping only
		/// the low 8 bits of each; e.g. 0x10, 0x27, 0, 0 gives 0x2710 = 10000.
		/// </summary>
		private ulong getulong(char[] array,int idx)
		{
			ulong i = 0;
			i = (ulong)(array[idx + 0] & 0xff) + (ulong)((array[idx + 1] & 0xff) << 8) + (ulong)((array[idx + 2] & 0xff) << 16) + ((ulong)(array[idx + 3] & 0xff) << 24);
			return i;
		}

		private void Form1_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			// Earlier results are cleared, so the list shows one group of lines per file in the
			// current drop only.
			this.Information.Items.Clear();
			string[] filenames = (string[])e.Data.GetData(DataFormats.FileDrop,false);
			foreach (string s in filenames)
			{
				Bitmap bmp;
				try
				{
					bmp = new Bitmap(s);
				}
				catch (ArgumentException ex)
				{
					// A file that is not an image is listed with the reason and skipped.
					this.Information.Items.Add(s + ": " + ex.Message);
					continue;
				}
				PropertyItem[] propertyitems = bmp.PropertyItems;
				this.Information.Items.Add("----------------------------------");
				this.Information.Items.Add("ファイルパス: " + s);
				// Reset for each file, so coordinates and signs never carry over from one file to
				// the next.
				string ido = "";
				string keido = "";
				string idoSign = "",keidoSign = "";
				foreach (PropertyItem p in propertyitems)
				{
					char[] bytes;
					// At least 8 slots, and the byte buffers below at least 32, so indices 0 to 5
					// can be read even when a value holds fewer words.
					ulong[] words = new ulong[Math.Max(8, p.Len / 4)];
					string st,st2,st3;
					string str;
					int count,i,j;

					count = p.Len / 4;
					switch(p.Type)
					{
						case 1:		// BYTES
							if (p.Id == 0)
							{
								str = "";
								for (i = 0; i < p.Len; i++)
								{
									if (i != 0) str = str + ".";
									str = str + String.Format("{0}",p.Value[i]);
								}
								this.Information.Items.Add("バージョン: " + str);
							}
							break ;
						case 2:		// ASCII
							str = Encoding.ASCII.GetString(p.Value);
							// ASCII values end in NUL padding, which would otherwise break the "S"
							// and "W" comparisons.
							str = str.Trim(new char[] {'\0'});
							switch(p.Id)
							{
								case 1:		// GPSLatitudeRef
									this.Information.Items.Add("緯度: " + str);
									if (str == "S") idoSign = "-";
									break ;
								case 3:		// GPSLongitudeRef
									this.Information.Items.Add("経度: " + str);
									if (str == "W") keidoSign = "-";
									break ;
								default:
									for (i = 0; i < tag2table.Length; i++)
										if (tag2table[i].id == p.Id)
										{
											this.Information.Items.Add(tag2table[i].tagname + ": " + str);
											break ;
										}
									break ;
							}
							break ;
						case 4:		// LONG
							bytes = new char[Math.Max(32, p.Len)];
							p.Value.CopyTo(bytes,0);
							for (i = 0;i < count;i++) words[i] = getulong(bytes,i * 4);
							st = String.Format("{0}",words[0]);
							for (j = 0;j < tag4table.Length; j++)
								if (tag4table[j].id == p.Id)
								{
									this.Information.Items.Add(tag4table[j].tagname + ": " + st);
									break ;
								}
							break ;
						case 5:		// RATIONAL
							bytes = new char[Math.Max(32, p.Len)];
							p.Value.CopyTo(bytes,0);
							// words then holds numerator/denominator pairs: words[0]/words[1],
							// words[2]/words[3], words[4]/words[5].
							for (i = 0;i < count;i++) words[i] = getulong(bytes,i * 4);
							switch(p.Id)
							{
								case 2:		// GPSLatitude
								case 4:		// GPSLongitude
									st2 = "";
									st3 = "";
									if ((words[1] != 0)&&(words[3] != 0)&&(words[5] != 0))
									{
										// Degrees plus minutes/60 plus seconds/3600; e.g. 35/1,
										// 30/1, 1800/100 gives 35 + 0.5 + 0.005 = "35.505000".
										// This runs only when all three denominators are nonzero;
										// otherwise both strings stay empty.
										st2 = String.Format("{0:0.000000}",((double)words[0]/words[1] + ((double)words[2]/words[3])/60 + ((double)words[4]/words[5])/3600));
										st3 = String.Format("{0:0}/{1:0}  {2:0}/{3:0}  {4:0}/{5:0}",words[0],words[1],words[2],words[3],words[4],words[5]);
									}
									if (p.Id == 2)
									{
										// The sign comes from idoSign, which is set only if the
										// reference tag was read earlier in the same file.
										ido = idoSign + st2;
										this.Information.Items.Add("緯度: " + st2 + " [" + st3 + "]");
									}
									if (p.Id == 4)
									{
										// The sign comes from keidoSign, which is set only if the
										// reference tag was read earlier in the same file.
										keido = keidoSign + st2;
										this.Information.Items.Add("経度: " + st2 + " [" + st3 + "]");
									}
									break ;
									default:
									for (j = 0;j < tag5table.Length; j++)
										if (tag5table[j].id == p.Id)
										{
											// Divides as double, e.g. 28/10 for Fナンバー shows 2.8.
											st2 = String.Format("{0}: {1}",tag5table[j].tagname,1.00 * words[0] / words[1]);
											this.Information.Items.Add(st2);
											break ;
										}
									break ;
							}
							break ;

						default:
							break ;
					}
				}
				// Disposed only after every property item has been read from it.
				bmp.Dispose();
				// The map opens only when both coordinate strings are non-empty; the query takes
				// the form "latitude,longitude".
				if ((ido.Length > 0)&&(keido.Length > 0))
					System.Diagnostics.Process.Start("http://maps.google.co.jp/?q=" + ido + "," + keido);
				else
					this.Information.Items.Add("** GPS位置情報はありません。**");
			}
		}

		private void Form1_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
		{
			// Only file-list data is accepted; any other drag shows the no-drop effect.
			if(e.Data.GetDataPresent(DataFormats.FileDrop))
				e.Effect = DragDropEffects.Copy|DragDropEffects.Move|DragDropEffects.Scroll;
			else
				e.Effect = DragDropEffects.None;
		}

		/// <summary>
		/// The list box covers the client area, so its drag events are routed to the form's
		/// handlers.
		/// </summary>
		private void Information_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			Form1_DragDrop(sender,e);
		}

		private void Information_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
		{
			Form1_DragEnter(sender,e);
		}
	}
}
