/*
 * Lets a user open a .dat archive, list its entries, copy chosen entries out to a folder, and
 * overwrite chosen entries in place with one replacement file. Each operation has a starter method
 * that disables the controls and passes its arguments to its own BackgroundWorker. The DoWork
 * handler does the file I/O off the UI thread, ProgressChanged drives the progress bar, and
 * RunWorkerCompleted re-enables the controls and reports errors. The entry table loaded by the
 * open worker is kept in m_KonamiFileInfoArray together with m_DatFileName, and both extract and
 * replace depend on it, so an archive must be opened first. Each list row carries its entry's
 * array index in a fifth, hidden subitem, which the click handlers parse to build index arrays.
 */
namespace YugiohUnpacker
{
    using System;
    using System.Windows.Forms;
    using System.IO;
    using System.Text;
    using System.Collections.Generic;
    using System.ComponentModel;

    public class MainForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button openDatButton;
        private System.Windows.Forms.Button extractButton;
        private System.Windows.Forms.Button replaceButton;
        private System.Windows.Forms.ProgressBar workProgressBar;
        private System.Windows.Forms.ListView fileListView;

        /// <summary>
        /// Entries of the archive table in file order; an entry's array index is what the list rows
        /// and the index arrays refer to. Null until a load succeeds, and reset to null when one
        /// fails.
        /// </summary>
        private KonamiFileInfo[] m_KonamiFileInfoArray = null;
        /// <summary>
        /// Path of the open archive. The open worker sets it before reading, the open completion
        /// handler clears it on failure, and extract and replace read and rewrite it.
        /// </summary>
        private string m_DatFileName = null;
        private System.Windows.Forms.OpenFileDialog openDatFileDialog;
        private System.ComponentModel.BackgroundWorker openDatBackgroundWorker;
        private System.ComponentModel.BackgroundWorker extractBackgroundWorker;
        private System.Windows.Forms.FolderBrowserDialog extractFolderBrowserDialog;
        private System.ComponentModel.BackgroundWorker replaceBackgroundWorker;
        private System.Windows.Forms.CheckBox showCompressedCheckBox;
        private System.Windows.Forms.ColumnHeader fileNameColumnHeader;
        private System.Windows.Forms.ColumnHeader filePathColumnHeader;
        private System.Windows.Forms.ColumnHeader uncompressedSizeColumnHeader;
        private System.Windows.Forms.ColumnHeader compressedSizeColumnHeader;
        private System.Windows.Forms.OpenFileDialog replaceFileDialog;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public MainForm()
        {
            // If building the controls fails, the partly built ones are disposed before the
            // exception passes on to the caller.
            try
            {
                InitializeComponent();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.openDatButton = new System.Windows.Forms.Button();
            this.extractButton = new System.Windows.Forms.Button();
            this.replaceButton = new System.Windows.Forms.Button();
            this.workProgressBar = new System.Windows.Forms.ProgressBar();
            this.fileListView = new System.Windows.Forms.ListView();
            this.fileNameColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.filePathColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.uncompressedSizeColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.compressedSizeColumnHeader = new System.Windows.Forms.ColumnHeader();
            this.openDatFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.openDatBackgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.extractBackgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.extractFolderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.replaceBackgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.showCompressedCheckBox = new System.Windows.Forms.CheckBox();
            this.replaceFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.SuspendLayout();
            // 
            // openDatButton
            // 
            this.openDatButton.Location = new System.Drawing.Point(12, 12);
            this.openDatButton.Name = "openDatButton";
            this.openDatButton.Size = new System.Drawing.Size(75, 23);
            this.openDatButton.TabIndex = 0;
            this.openDatButton.Text = "Open!";
            this.openDatButton.UseVisualStyleBackColor = true;
            this.openDatButton.Click += new System.EventHandler(this.openDatButton_Click);
            // 
            // extractButton
            // 
            this.extractButton.Location = new System.Drawing.Point(93, 12);
            this.extractButton.Name = "extractButton";
            this.extractButton.Size = new System.Drawing.Size(75, 23);
            this.extractButton.TabIndex = 1;
            this.extractButton.Text = "Extract!";
            this.extractButton.UseVisualStyleBackColor = true;
            this.extractButton.Click += new System.EventHandler(this.extractButton_Click);
            // 
            // replaceButton
            // 
            this.replaceButton.Location = new System.Drawing.Point(174, 12);
            this.replaceButton.Name = "replaceButton";
            this.replaceButton.Size = new System.Drawing.Size(75, 23);
            this.replaceButton.TabIndex = 2;
            this.replaceButton.Text = "Replace!";
            this.replaceButton.UseVisualStyleBackColor = true;
            this.replaceButton.Click += new System.EventHandler(this.replaceButton_Click);
            // 
            // workProgressBar
            // 
            this.workProgressBar.Location = new System.Drawing.Point(12, 231);
            this.workProgressBar.Name = "workProgressBar";
            this.workProgressBar.Size = new System.Drawing.Size(441, 23);
            this.workProgressBar.TabIndex = 3;
            // 
            // fileListView
            // 
            this.fileListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.fileNameColumnHeader,
            this.filePathColumnHeader,
            this.uncompressedSizeColumnHeader,
            this.compressedSizeColumnHeader});
            this.fileListView.FullRowSelect = true;
            this.fileListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.fileListView.HideSelection = false;
            this.fileListView.Location = new System.Drawing.Point(12, 64);
            this.fileListView.Name = "fileListView";
            this.fileListView.Size = new System.Drawing.Size(441, 161);
            this.fileListView.TabIndex = 4;
            this.fileListView.UseCompatibleStateImageBehavior = false;
            this.fileListView.View = System.Windows.Forms.View.Details;
            // 
            // fileNameColumnHeader
            // 
            this.fileNameColumnHeader.Name = "fileNameColumnHeader";
            this.fileNameColumnHeader.Text = "File Name";
            this.fileNameColumnHeader.Width = 83;
            // 
            // filePathColumnHeader
            // 
            this.filePathColumnHeader.Name = "filePathColumnHeader";
            this.filePathColumnHeader.Text = "Relative Path";
            this.filePathColumnHeader.Width = 96;
            // 
            // uncompressedSizeColumnHeader
            // 
            this.uncompressedSizeColumnHeader.Name = "uncompressedSizeColumnHeader";
            this.uncompressedSizeColumnHeader.Text = "Uncompressed Size";
            this.uncompressedSizeColumnHeader.Width = 112;
            // 
            // compressedSizeColumnHeader
            // 
            this.compressedSizeColumnHeader.Name = "compressedSizeColumnHeader";
            this.compressedSizeColumnHeader.Text = "Compressed Size";
            this.compressedSizeColumnHeader.Width = 114;
            // 
            // openDatFileDialog
            // 
            this.openDatFileDialog.DefaultExt = "dat";
            this.openDatFileDialog.Filter = "Data Files (*.dat)|*.dat";
            // 
            // openDatBackgroundWorker
            // 
            this.openDatBackgroundWorker.WorkerReportsProgress = true;
            this.openDatBackgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.openDatBackgroundWorker_DoWork);
            this.openDatBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.openDatBackgroundWorker_RunWorkerCompleted);
            this.openDatBackgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.openDatBackgroundWorker_ProgressChanged);
            // 
            // extractBackgroundWorker
            // 
            this.extractBackgroundWorker.WorkerReportsProgress = true;
            this.extractBackgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.extractBackgroundWorker_DoWork);
            this.extractBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.extractBackgroundWorker_RunWorkerCompleted);
            this.extractBackgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.extractBackgroundWorker_ProgressChanged);
            // 
            // replaceBackgroundWorker
            // 
            this.replaceBackgroundWorker.WorkerReportsProgress = true;
            this.replaceBackgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.replaceBackgroundWorker_DoWork);
            this.replaceBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.replaceBackgroundWorker_RunWorkerCompleted);
            this.replaceBackgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.replaceBackgroundWorker_ProgressChanged);
            // 
            // showCompressedCheckBox
            // 
            this.showCompressedCheckBox.AutoSize = true;
            this.showCompressedCheckBox.Checked = true;
            this.showCompressedCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.showCompressedCheckBox.Location = new System.Drawing.Point(12, 41);
            this.showCompressedCheckBox.Name = "showCompressedCheckBox";
            this.showCompressedCheckBox.Size = new System.Drawing.Size(117, 17);
            this.showCompressedCheckBox.TabIndex = 5;
            this.showCompressedCheckBox.Text = "Show Compressed!";
            this.showCompressedCheckBox.UseVisualStyleBackColor = true;
            this.showCompressedCheckBox.CheckedChanged += new System.EventHandler(this.showCompressedCheckBox_CheckedChanged);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(465, 266);
            this.Controls.Add(this.showCompressedCheckBox);
            this.Controls.Add(this.fileListView);
            this.Controls.Add(this.workProgressBar);
            this.Controls.Add(this.replaceButton);
            this.Controls.Add(this.extractButton);
            this.Controls.Add(this.openDatButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "Yu-Gi-Oh! Unpacker";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private void Load(string fileName)
        {
            // Disabling the controls first keeps a second click from calling RunWorkerAsync on a
            // worker that is still busy, which BackgroundWorker rejects with an exception.
            ToggleUI(false);
            this.openDatBackgroundWorker.RunWorkerAsync(fileName);
        }

        private void Extract(string directoryName, int[] indices)
        {
            ToggleUI(false);
            // The directory and indices travel packed in an object array, which
            // extractBackgroundWorker_DoWork unpacks in the same order.
            this.extractBackgroundWorker.RunWorkerAsync(new object[] { directoryName, indices });
        }

        private void Replace(string fileName, int[] indices)
        {
            ToggleUI(false);
            this.replaceBackgroundWorker.RunWorkerAsync(new object[] { fileName, indices });
        }

        /// <summary>
        /// Turns one fixed 256-byte name field into a string. It stops at the first zero byte,
        /// swaps the two nibbles of every byte before it in place, and decodes those bytes as
        /// UTF-8; for example 0x46 becomes 0x64. The buffer itself is changed, so it no longer
        /// holds the raw bytes afterwards.
        /// </summary>
        private string ReadKonamiString(byte[] buffer)
        {
            int bytesRead = 0;

            for (int i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] == 0)
                {
                    break;
                }

                // the bytes in konami .dat files are stored with their nibbles reversed
                buffer[i] = (byte)((buffer[i] & 0x0f) * 0x10 + (buffer[i] >> 4));
                bytesRead++;
            }

            // A field with no zero byte is decoded over all of its bytes.
            return System.Text.UTF8Encoding.UTF8.GetString(buffer, 0, bytesRead);
        }

        private void ShowKonamiFiles()
        {
            fileListView.Items.Clear();
            for (int i = 0; i < this.m_KonamiFileInfoArray.Length; i++)
            {
                KonamiFileInfo file = this.m_KonamiFileInfoArray[i];
                string relativeFilePath = file.RelativeFilePathAndName;
                // With no backslash, LastIndexOf gives -1, so the name is the whole path and the
                // folder is empty; otherwise the folder keeps its trailing backslash.
                string fileName = relativeFilePath.Substring(relativeFilePath.LastIndexOf('\\') + 1);
                string folderPath = relativeFilePath.Substring(0, relativeFilePath.LastIndexOf('\\') + 1);

                // With the box unchecked, only entries whose two sizes are equal are listed.
                if (showCompressedCheckBox.Checked || file.CompressedSize == file.UncompressedSize)
                {
                    // The fifth value, the array index, has no column header so it is not shown,
                    // but the click handlers read it back to map a row to its entry.
                    string[] items = new string[]{
						fileName,
						folderPath,
						file.UncompressedSize.ToString(),
						file.CompressedSize.ToString(),
						i.ToString()
					};
                    fileListView.Items.Add(new ListViewItem(items));
                }
            }
        }

        /// <summary>
        /// Called with false before each worker starts and with true from each completion handler.
        /// </summary>
        private void ToggleUI(bool isEnabled)
        {
            openDatButton.Enabled = isEnabled;
            extractButton.Enabled = isEnabled;
            replaceButton.Enabled = isEnabled;
            showCompressedCheckBox.Enabled = isEnabled;
            fileListView.Enabled = isEnabled;
        }

        /// <summary>
        /// Reads the entry table: a 4-byte count at offset 8, then from offset 12 one 268-byte
        /// record per entry. Each record is a 256-byte name followed by the compressed size,
        /// uncompressed size and data offset, each a 4-byte integer in BitConverter's byte order.
        /// Reads are sequential, so the stream must stay just after the count when the loop starts.
        /// </summary>
        private void openDatBackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            BackgroundWorker bw = sender as BackgroundWorker;
            string fileName = e.Argument as String;
            // Set before the open succeeds; the completion handler clears it again on failure.
            m_DatFileName = fileName;

            using (FileStream fileStream = File.Open(fileName, FileMode.Open))
            {
                byte[] bytes = new byte[256];
                fileStream.Position = 8;
                fileStream.Read(bytes, 0, 4);

                this.m_KonamiFileInfoArray = new KonamiFileInfo[BitConverter.ToInt32(bytes, 0)];

                // j is 100 times the number of entries done, so the reported percentage is
                // (i+1)*100/n; with 4 entries it reports 25, 50, 75, 100.
                for (int i = 0, j = 100; i < m_KonamiFileInfoArray.Length; i++, j += 100)
                {
                    fileStream.Read(bytes, 0, 256);
                    string relativeFilePathAndName = ReadKonamiString(bytes);
                    fileStream.Read(bytes, 0, 4);
                    int compressedSize, uncompressedSize, offset;
                    compressedSize = BitConverter.ToInt32(bytes, 0);
                    fileStream.Read(bytes, 0, 4);
                    uncompressedSize = BitConverter.ToInt32(bytes, 0);
                    fileStream.Read(bytes, 0, 4);
                    offset = BitConverter.ToInt32(bytes, 0);
                    this.m_KonamiFileInfoArray[i] = new KonamiFileInfo(relativeFilePathAndName, (uint)compressedSize, (uint)uncompressedSize, (uint)offset);
                    bw.ReportProgress(j / m_KonamiFileInfoArray.Length);
                }
            }
        }

        private void openDatBackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            workProgressBar.Value = e.ProgressPercentage;
        }

        private void openDatBackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // A failed read leaves no archive open, as before the first one.
                m_KonamiFileInfoArray = null;
                m_DatFileName = null;
                fileListView.Items.Clear();
                MessageBox.Show(this, e.Error.Message);
            }
            else
            {
                ShowKonamiFiles();
            }
            workProgressBar.Value = 0;
            ToggleUI(true);
        }

        /// <summary>
        /// Copies each chosen entry's bytes as they stand, CompressedSize of them from its Offset,
        /// into the chosen folder under its relative path; no decompression is done.
        /// </summary>
        private void extractBackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            BackgroundWorker bw = sender as BackgroundWorker;
            object[] args = e.Argument as object[];
            string directoryName = args[0] as string;
            int[] indices = args[1] as int[];

            byte[] buffer;
            string baseDirectory = Path.GetFullPath(directoryName);
            // The trailing separator makes the prefix test exact, so with a base of C:\out a path
            // under C:\outside does not pass.
            string basePrefix = baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? baseDirectory
                : baseDirectory + Path.DirectorySeparatorChar;
            using (FileStream inputFileStream = File.Open(this.m_DatFileName, FileMode.Open))
            {
                for (int i = 0, j = 100; i < indices.Length; i++, j += 100)
                {
                    KonamiFileInfo fileInfo = this.m_KonamiFileInfoArray[indices[i]];
                    string filePathAndName = Path.GetFullPath(directoryName + @"\" + fileInfo.RelativeFilePathAndName);

                    // An entry whose name resolves outside the chosen folder, for example through
                    // .. parts, is skipped but still counted in the progress.
                    if (!filePathAndName.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        bw.ReportProgress(j / indices.Length);
                        continue;
                    }

                    // Creates any missing folders of the relative path; File.Create overwrites an
                    // existing file.
                    Directory.CreateDirectory(Path.GetDirectoryName(filePathAndName));
                    using (FileStream outputFileStream = File.Create(filePathAndName))
                    {
                        inputFileStream.Position = fileInfo.Offset;
                        buffer = new byte[fileInfo.CompressedSize];
                        inputFileStream.Read(buffer, 0, buffer.Length);
                        outputFileStream.Write(buffer, 0, buffer.Length);
                    }
                    bw.ReportProgress(j / indices.Length);
                }
            }
        }

        private void extractBackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            workProgressBar.Value = e.ProgressPercentage;
        }

        private void extractBackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            workProgressBar.Value = 0;
            ToggleUI(true);
            if (e.Error != null)
            {
                MessageBox.Show(this, e.Error.Message);
            }
        }

        /// <summary>
        /// Rebuilds the whole archive in memory with each selected entry's data replaced by the one
        /// chosen file, then writes it over the archive. Every selected entry gets the same bytes,
        /// and both of its sizes become the new file's length.
        /// </summary>
        private void replaceBackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            BackgroundWorker bw = sender as BackgroundWorker;
            object[] args = e.Argument as object[];
            string fileName = args[0] as string;
            int[] indices = args[1] as int[];

            byte[] bytes = new byte[256];
            byte[] inData = File.ReadAllBytes(fileName);
            int sizeChange = 0;
            // New data offset of every entry: its old offset plus the total growth of selected
            // entries before it in the table. For example, with A at 100 sized 50 and B at 150,
            // replacing A with 80 bytes gives a sizeChange of 30 and a new offset of 180 for B.
            // This relies on the table order matching the data order.
            int[] offsets = new int[this.m_KonamiFileInfoArray.Length];
            for (int i = 0; i < this.m_KonamiFileInfoArray.Length; i++)
            {
                offsets[i] = (int)this.m_KonamiFileInfoArray[i].Offset + sizeChange;

                // BinarySearch only finds an index reliably when indices is sorted ascending.
                if (Array.BinarySearch(indices, i) >= 0)
                {
                    KonamiFileInfo file = this.m_KonamiFileInfoArray[i];
                    sizeChange += inData.Length - (int)file.CompressedSize;
                    file.UncompressedSize = (uint)inData.Length;
                    file.CompressedSize = (uint)inData.Length;
                }
            }

            byte[] outData;
            using (FileStream inputFileStream = File.Open(this.m_DatFileName, FileMode.Open))
            {
                // The output is the old length adjusted by the total growth, which is negative
                // when the replacements are smaller.
                outData = new byte[inputFileStream.Length + sizeChange];
                // The first 12 bytes, which hold the count at offset 8, are copied unchanged.
                inputFileStream.Read(bytes, 0, 12);
                for (int i = 0; i < 12; i++)
                {
                    outData[i] = bytes[i];
                }
                byte[] data;
                for (int i = 0, j = 100; i < m_KonamiFileInfoArray.Length; i++, j += 100)
                {
                    // Each entry's data goes to its new offset; unselected entries are read from
                    // their old offset in the input.
                    if (Array.BinarySearch(indices, i) >= 0)
                    {
                        for (int k = 0; k < inData.Length; k++)
                        {
                            outData[offsets[i] + k] = inData[k];
                        }
                    }
                    else
                    {
                        KonamiFileInfo file = this.m_KonamiFileInfoArray[i];
                        data = new byte[file.CompressedSize];
                        inputFileStream.Position = file.Offset;
                        inputFileStream.Read(data, 0, data.Length);
                        for (int k = 0; k < data.Length; k++)
                        {
                            outData[offsets[i] + k] = data[k];
                        }
                    }
                    bw.ReportProgress(j / m_KonamiFileInfoArray.Length);
                }

                // Offsets are updated only after all data is copied, because the copy loop reads
                // unselected entries from their old offsets.
                for (int i = 0; i < this.m_KonamiFileInfoArray.Length; i++)
                {
                    this.m_KonamiFileInfoArray[i].Offset = (uint)offsets[i];
                }

                int begin = 12;
                // Rewrites the table. Each name field is copied raw, still nibble-swapped, from
                // the input, and after that read the stream Position is begin + 256, where the
                // three 4-byte values are written. begin then steps by the 268-byte record size.
                for (int i = 0; i < this.m_KonamiFileInfoArray.Length; i++)
                {
                    inputFileStream.Position = begin;
                    inputFileStream.Read(bytes, 0, 256);
                    for (int j = 0; j < 256; j++)
                    {
                        outData[begin + j] = bytes[j];
                    }
                    for (int j = 0; j < 4; j++)
                    {
                        outData[(int)inputFileStream.Position + j] = BitConverter.GetBytes(this.m_KonamiFileInfoArray[i].CompressedSize)[j];
                    }
                    for (int j = 0; j < 4; j++)
                    {
                        outData[(int)inputFileStream.Position + 4 + j] = BitConverter.GetBytes(this.m_KonamiFileInfoArray[i].UncompressedSize)[j];
                    }
                    for (int j = 0; j < 4; j++)
                    {
                        outData[(int)inputFileStream.Position + 8 + j] = BitConverter.GetBytes(this.m_KonamiFileInfoArray[i].Offset)[j];
                    }
                    begin += 268;
                }
            }

            // The archive on disk is only overwritten here, after the whole image is built, so an
            // exception earlier leaves the file as it was.
            File.WriteAllBytes(this.m_DatFileName, outData);
        }

        private void replaceBackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            workProgressBar.Value = e.ProgressPercentage;
        }

        private void replaceBackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Refreshes the list so the new sizes show.
            ShowKonamiFiles();
            workProgressBar.Value = 0;
            ToggleUI(true);
            if (e.Error != null)
            {
                MessageBox.Show(this, e.Error.Message);
                // The sizes in memory may already be the new file's, so the archive is read again
                // from disk.
                Load(m_DatFileName);
            }
        }

        private void openDatButton_Click(object sender, System.EventArgs e)
        {
            if (openDatFileDialog.ShowDialog() == DialogResult.OK)
            {
                Load(openDatFileDialog.FileName);
            }
        }

        private void extractButton_Click(object sender, System.EventArgs e)
        {
            // File.Exists returns false for null, so nothing happens until an archive is open.
            if (File.Exists(m_DatFileName) &&
                extractFolderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                int[] indices;
                // With no row selected, every listed row is extracted, so the Show Compressed
                // filter decides what is included.
                if (fileListView.SelectedItems.Count == 0)
                {
                    indices = new int[fileListView.Items.Count];
                    for (int i = 0; i < fileListView.Items.Count; i++)
                    {
                        indices[i] = int.Parse(fileListView.Items[i].SubItems[4].Text);
                    }
                }
                else
                {
                    indices = new int[fileListView.SelectedItems.Count];
                    for (int i = 0; i < fileListView.SelectedItems.Count; i++)
                    {
                        indices[i] = int.Parse(fileListView.SelectedItems[i].SubItems[4].Text);
                    }
                }
                Extract(extractFolderBrowserDialog.SelectedPath, indices);
            }
        }

        private void replaceButton_Click(object sender, System.EventArgs e)
        {
            if (File.Exists(m_DatFileName) &&
                replaceFileDialog.ShowDialog() == DialogResult.OK)
            {
                int[] indices;
                // With nothing selected, indices is empty and the archive is rewritten with no
                // entry changed. The BinarySearch in replaceBackgroundWorker_DoWork needs these
                // indices in ascending order.
                indices = new int[fileListView.SelectedItems.Count];
                for (int i = 0; i < fileListView.SelectedItems.Count; i++)
                {
                    indices[i] = int.Parse(fileListView.SelectedItems[i].SubItems[4].Text);
                }
                Replace(replaceFileDialog.FileName, indices);
            }
        }

        private void showCompressedCheckBox_CheckedChanged(object sender, System.EventArgs e)
        {
            // Before any archive is loaded the array is null and there is nothing to list.
            if (this.m_KonamiFileInfoArray != null)
            {
                ShowKonamiFiles();
            }
        }
    }
}
