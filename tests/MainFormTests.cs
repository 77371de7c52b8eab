/*
 * Tests MainForm through reflection against small archives written into a fresh temporary folder.
 * WriteArchive builds the byte layout the form reads. Run calls a private form method and pumps
 * messages until the open button is enabled again, which it treats as the sign the work has
 * finished. RunClosingDialogs also closes and records any other window opened meanwhile. Rows
 * flattens the list view into strings for comparison.
 */
namespace YugiohUnpacker.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using Xunit;

    public class MainFormTests : IDisposable
    {
        private string m_Directory;
        private string m_DatFileName;
        private MainForm m_Form;

        /// <summary>
        /// The second entry declares 40 unpacked bytes but stores 6, so it is the only one whose
        /// sizes differ; the third has no folder.
        /// </summary>
        private static readonly string[] s_Names = { @"data\a.bin", @"data\sub\b.pak", "c.txt" };
        private static readonly byte[][] s_Data = { Bytes(10, 1), Bytes(6, 2), Bytes(3, 3) };
        private static readonly int[] s_UncompressedSizes = { 10, 40, 3 };

        public MainFormTests()
        {
            m_Directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_Directory);
            m_DatFileName = Path.Combine(m_Directory, "test.dat");
            // With this context, anything the form posts back to this thread becomes a queued
            // message, which Run drains with DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            m_Form = new MainForm();
            m_Form.Show();
        }

        public void Dispose()
        {
            m_Form.Dispose();
            Directory.Delete(m_Directory, true);
        }

        private static byte[] Bytes(int length, byte seed)
        {
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                // Entry bytes run from seed*16 upward, so Bytes(6, 2) gives 32 to 37 and each
                // entry's content is distinct.
                bytes[i] = (byte)(seed * 16 + i);
            }
            return bytes;
        }

        private static void WriteArchive(string fileName, string[] names, byte[][] data, int[] uncompressedSizes)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(new byte[8]);
            writer.Write(names.Length);
            // Data starts after the 12-byte header and one 268-byte record per entry; with three
            // entries the offsets are 816, then 826 and 832.
            int offset = 12 + 268 * names.Length;
            for (int i = 0; i < names.Length; i++)
            {
                byte[] name = new byte[256];
                byte[] text = Encoding.UTF8.GetBytes(names[i]);
                for (int k = 0; k < text.Length; k++)
                {
                    // Each name byte has its nibbles swapped, so 'a' (0x61) is stored as 0x16;
                    // unused bytes stay zero, and a name over 256 bytes would throw.
                    name[k] = (byte)((text[k] << 4) | (text[k] >> 4));
                }
                writer.Write(name);
                // The record ends with the stored length, the declared unpacked size and the
                // absolute offset, each a little-endian int32.
                writer.Write(data[i].Length);
                writer.Write(uncompressedSizes[i]);
                writer.Write(offset);
                offset += data[i].Length;
            }
            for (int i = 0; i < data.Length; i++)
            {
                writer.Write(data[i]);
            }
            File.WriteAllBytes(fileName, stream.ToArray());
        }

        private object Field(string name)
        {
            // A misspelled name makes GetField return null, and the call then throws.
            return typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_Form);
        }

        private void Run(string method, params object[] args)
        {
            typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(m_Form, args);
            Button openDatButton = (Button)Field("openDatButton");
            DateTime deadline = DateTime.Now.AddSeconds(30);
            // If the button is already enabled when the call returns, the loop is skipped;
            // otherwise it pumps messages for up to 30 seconds before the assertion fails.
            while (!openDatButton.Enabled && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(openDatButton.Enabled, method + " did not finish");
        }

        private string[] RunClosingDialogs(string method, params object[] args)
        {
            List<string> dialogs = new List<string>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                // OpenForms is copied first because closing a form removes it from that collection
                // during the loop.
                foreach (Form form in new ArrayList(Application.OpenForms))
                {
                    if (form != m_Form)
                    {
                        dialogs.Add(form.GetType().Name);
                        form.Close();
                    }
                }
            };
            // The timer ticks on this thread whenever messages are pumped, either by Run's loop or
            // by a modal dialog's own loop.
            timer.Start();
            Run(method, args);
            timer.Dispose();
            return dialogs.ToArray();
        }

        private string[] Rows()
        {
            ListView list = (ListView)Field("fileListView");
            string[] rows = new string[list.Items.Count];
            for (int i = 0; i < rows.Length; i++)
            {
                ListViewItem item = list.Items[i];
                // The tests show the third column as the unpacked size and the fourth as the
                // stored size.
                rows[i] = string.Join("|", new string[] { item.SubItems[0].Text, item.SubItems[1].Text, item.SubItems[2].Text, item.SubItems[3].Text });
            }
            return rows;
        }

        [Fact]
        public void StartShowsTheEmptyWindowAndTheBoxDoesNothingBeforeAnArchiveIsOpen()
        {
            Assert.True(m_Form.Visible);
            Assert.Equal(4, ((ListView)Field("fileListView")).Columns.Count);
            CheckBox box = (CheckBox)Field("showCompressedCheckBox");
            box.Checked = false;
            box.Checked = true;
            Assert.Empty(Rows());
        }

        [Fact]
        public void OpenListsNameFolderAndBothSizesAndReportsAMissingArchive()
        {
            WriteArchive(m_DatFileName, s_Names, s_Data, s_UncompressedSizes);
            Run("Load", m_DatFileName);
            // b.pak shows 40, then 6: the declared size comes before the stored length.
            Assert.Equal(new string[] { @"a.bin|data\|10|10", @"b.pak|data\sub\|40|6", "c.txt||3|3" }, Rows());

            // A missing file must raise exactly one dialog, clear the list and reset the stored
            // archive name.
            Assert.Single(RunClosingDialogs("Load", Path.Combine(m_Directory, "missing.dat")));
            Assert.Empty(Rows());
            ((CheckBox)Field("showCompressedCheckBox")).Checked = false;
            Assert.Null(Field("m_DatFileName"));
        }

        [Fact]
        public void UncheckingShowCompressedHidesEntriesWhoseSizesDiffer()
        {
            WriteArchive(m_DatFileName, s_Names, s_Data, s_UncompressedSizes);
            Run("Load", m_DatFileName);
            CheckBox box = (CheckBox)Field("showCompressedCheckBox");
            box.Checked = false;
            // Only b.pak has differing sizes, so it alone disappears.
            Assert.Equal(new string[] { @"a.bin|data\|10|10", "c.txt||3|3" }, Rows());
            box.Checked = true;
            Assert.Equal(3, Rows().Length);
        }

        [Fact]
        public void ExtractWritesStoredBytesInSubFoldersAndSkipsNamesOutsideTheFolder()
        {
            // The third name points one level above the output folder, into the test folder, which
            // must stay free of escaped.bin.
            string[] names = { s_Names[0], s_Names[1], @"..\escaped.bin" };
            WriteArchive(m_DatFileName, names, s_Data, s_UncompressedSizes);
            Run("Load", m_DatFileName);
            string outDirectory = Path.Combine(m_Directory, "out");
            Run("Extract", outDirectory, new int[] { 0, 1, 2 });
            // Extracted content equals the stored bytes, even for b.pak, whose declared size
            // differs.
            Assert.Equal(s_Data[0], File.ReadAllBytes(Path.Combine(outDirectory, Path.Combine("data", "a.bin"))));
            Assert.Equal(s_Data[1], File.ReadAllBytes(Path.Combine(outDirectory, Path.Combine("data", Path.Combine("sub", "b.pak")))));
            Assert.False(File.Exists(Path.Combine(m_Directory, "escaped.bin")));
        }

        [Fact]
        public void ReplacedArchiveOpensAgainWithNewSizesAndBytes()
        {
            WriteArchive(m_DatFileName, s_Names, s_Data, s_UncompressedSizes);
            Run("Load", m_DatFileName);
            string newFileName = Path.Combine(m_Directory, "new.bin");
            byte[] newData = Bytes(25, 9);
            File.WriteAllBytes(newFileName, newData);
            Run("Replace", newFileName, new int[] { 1 });

            Run("Load", m_DatFileName);
            Assert.Equal(new string[] { @"a.bin|data\|10|10", @"b.pak|data\sub\|25|25", "c.txt||3|3" }, Rows());
            string outDirectory = Path.Combine(m_Directory, "out");
            Run("Extract", outDirectory, new int[] { 0, 1, 2 });
            Assert.Equal(s_Data[0], File.ReadAllBytes(Path.Combine(outDirectory, Path.Combine("data", "a.bin"))));
            Assert.Equal(newData, File.ReadAllBytes(Path.Combine(outDirectory, Path.Combine("data", Path.Combine("sub", "b.pak")))));
            // c.txt follows b.pak in the data area, so matching bytes here show its offset still
            // points at its data after the size change.
            Assert.Equal(s_Data[2], File.ReadAllBytes(Path.Combine(outDirectory, "c.txt")));
        }
    }
}
