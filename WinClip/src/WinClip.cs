using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WinClip
{
	class WinClip
	{
		/// <summary>
		/// Clipboard access through Windows Forms needs a single-threaded apartment thread, so Main
		/// must keep this attribute.
		/// </summary>
		[STAThread]
		public static int Main(string[] args)
		{
			if (args.Length == 0 || args[0] != "-i")
			{
				try
				{
					var data = Clipboard.GetDataObject();
					if (data != null && data.GetDataPresent(DataFormats.FileDrop))
					{
						var files = (string[])data.GetData(DataFormats.FileDrop);
						if (files.Length > 0)
						{
							// Only Move is a cut; any other effect, a missing one or plain Copy
							// included, is a copy, so the verb line is always printed.
							DragDropEffects dropEffect = GetPreferredDropEffect(data);
							if (dropEffect == DragDropEffects.Move)
							{
								Console.WriteLine("cut");
							}
							else
							{
								Console.WriteLine("copy");
							}
							// The folder is taken from the first file only, so all files are
							// assumed to share one directory.
							Console.WriteLine(Path.GetDirectoryName(files[0]));
							foreach (string file in files)
							{
								Console.WriteLine(Path.GetFileName(file));
							}
						}
					}
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e.Message.Trim());
					return 1;
				}
			}
			else
			{
				try
				{
					byte[] buffer = new byte[0];
					List<string> files = new List<string>();
					var state = 0;
					string line, dir = "";
					while ((line = Console.In.ReadLine()) != null)
					{
						switch (state)
						{
						case 0:
							// Any first line other than "cut" yields 5 (Copy | Link), which the
							// read side prints back as "copy"; 2 is Move and prints as "cut".
							buffer = line == "cut" ? new byte[] {2, 0, 0, 0} : new byte[] {5, 0, 0, 0};
							break;
						case 1:
							dir = line;
							break;
						default:
							files.Add(Path.Combine(dir, line));
							break;
						}
						state++;
					}

					var data = new DataObject(DataFormats.FileDrop, files.ToArray());
					var ms = new MemoryStream(buffer);
					data.SetData("Preferred DropEffect", ms);
					// Passing true keeps the data on the clipboard after this process exits.
					Clipboard.SetDataObject(data, true);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e.Message.Trim());
					return 1;
				}
			}
			return 0;
		}

		private static DragDropEffects GetPreferredDropEffect(IDataObject data)
		{
			var effect = DragDropEffects.None;
			if (data != null)
			{
				var stream = (MemoryStream)data.GetData("Preferred DropEffect");
				if (stream != null)
				{
					// Only the first byte is read, which is enough for the values 2 and 5 written
					// on the other path.
					effect = (DragDropEffects)stream.ReadByte();
				}
			}
			return effect;
		}
	}
}
