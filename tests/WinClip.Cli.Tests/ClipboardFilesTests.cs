using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Console and the clipboard are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinClip.Cli.Tests
{
    /// <summary>
    /// The command-line program's Main under Mono and Xvfb. Mono keeps clipboard files only inside the
    /// process that set them, so -i and the read run in this one process.
    /// </summary>
    public class ClipboardFilesTests
    {
        private static (int Code, string Output, string Error) RunMain(string[] args, string input = "")
        {
            var output = new StringWriter();
            var error = new StringWriter();
            int code = -1;
            // Main gets its own STA thread, as clipboard access requires; code stays -1 if Main
            // never returns.
            var thread = new Thread(() =>
            {
                var (oldIn, oldOut, oldError) = (Console.In, Console.Out, Console.Error);
                Console.SetIn(new StringReader(input));
                Console.SetOut(output);
                Console.SetError(error);
                try { code = global::WinClip.WinClip.Main(args); }
                finally
                {
                    // Restored in finally so a throwing Main does not leave later tests writing
                    // into this run's writers.
                    Console.SetIn(oldIn);
                    Console.SetOut(oldOut);
                    Console.SetError(oldError);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return (code, output.ToString(), error.ToString());
        }

        [Theory]
        [InlineData("cut")]
        [InlineData("copy")]
        public void Files_put_on_the_clipboard_with_i_are_printed_back(string effect)
        {
            var folder = Path.Combine(Path.GetTempPath(), "winclip-cli");

            // Input order is verb, folder, then one name per line; the name with a space checks
            // names are kept whole.
            var put = RunMain(new[] { "-i" }, $"{effect}\n{folder}\nreport.txt\nphoto one.png\n");
            var read = RunMain(new string[0]);

            Assert.Equal(0, put.Code);
            Assert.Equal(0, read.Code);
            Assert.Equal(new[] { effect, folder, "report.txt", "photo one.png" },
                read.Output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void Files_put_on_the_clipboard_without_a_drop_effect_are_printed_as_a_copy()
        {
            var folder = Path.Combine(Path.GetTempPath(), "winclip-cli");
            // Sets a file list with no "Preferred DropEffect", so the read path gets a None effect
            // and must print "copy".
            var thread = new Thread(() => System.Windows.Forms.Clipboard.SetDataObject(
                new System.Windows.Forms.DataObject(System.Windows.Forms.DataFormats.FileDrop, new[] { Path.Combine(folder, "a.txt") }), true));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            var read = RunMain(new string[0]);

            Assert.Equal(new[] { "copy", folder, "a.txt" },
                read.Output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Theory]
        [InlineData("")]
        [InlineData("-i")]
        public void Without_a_display_the_program_prints_an_error_and_exits_1(string args)
        {
            var exe = typeof(global::WinClip.WinClip).Assembly.Location;
            var start = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Clearing DISPLAY in a separate mono process leaves the clipboard unreachable without
            // touching this process's environment.
            start.EnvironmentVariables.Remove("DISPLAY");

            using (var process = Process.Start(start))
            {
                // Closing stdin lets -i reach end of input; the read mode ignores it.
                process.StandardInput.Write("copy\n/tmp\na.txt\n");
                process.StandardInput.Close();
                // Stderr is read to the end before WaitForExit, so a full pipe cannot block the
                // child.
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                Assert.Equal(1, process.ExitCode);
                Assert.False(string.IsNullOrWhiteSpace(error));
            }
        }
    }
}
