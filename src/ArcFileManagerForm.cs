/*
 * Shows a window for sending local files and folders to a remote device through an
 * ArcWebSocketSender, with per-item progress. Paths picked in a dialog or dropped on the form or
 * list are gathered into a StringCollection and passed to SendCollection. SendCollection adds one
 * row per path and hands the paths to ArcRemoteForm.SendFilesOverNetwork with progress and
 * completion callbacks. Those callbacks post their UI updates with BeginInvoke and find rows by
 * the displayed item name. One CancellationTokenSource field holds the token of the latest send,
 * and the Cancel button signals it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Specialized;
using System.Threading;
using System.Windows.Forms;

namespace ArcRemote.Standalone
{
    public class ArcFileManagerForm : Form
    {
        private readonly ArcWebSocketSender wsSender;
        private readonly string remoteArcId;
        private readonly string remoteDeviceName;
        private readonly Form parentViewerOrHost;

        private ListView lvTransfers;
        private ProgressBar pbCurrent;
        private Label lblCurrentStatus;
        private Button btnCancel;
        private Button btnSendFiles;
        private Button btnSendFolder;
        private Button btnOpenFolder;
        /// <summary>
        /// Holds the token source of the latest SendCollection call and stays null until the first
        /// send; CancelCurrentTransfer signals it.
        /// </summary>
        private CancellationTokenSource currentCts = null;

        public ArcFileManagerForm(ArcWebSocketSender sender, string targetId, string deviceName, Form parent)
        {
            this.wsSender = sender;
            this.remoteArcId = targetId;
            // Falls back to the ID for display, so an empty name with ID "123" shows "123" in the
            // title and header.
            this.remoteDeviceName = (string.IsNullOrEmpty(deviceName) ? targetId : deviceName);
            this.parentViewerOrHost = parent;
            InitializeComponent();
        }

        /// <summary>
        /// Docked controls are added fill-first, then bottom, toolbar and header, because WinForms
        /// docks in reverse z-order; this keeps the header on top and lets the list fill the space
        /// left.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "📁 Gestione Trasferimento File - ARC Remote [" + remoteDeviceName + "]";
            this.Size = new Size(740, 520);
            this.MinimumSize = new Size(620, 420);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI", 9.0f);
            this.AllowDrop = true;

            // Header Panel
            var pnlHeader = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = Color.FromArgb(30, 41, 59), Padding = new Padding(16, 12, 16, 8) };
            var lblTitle = new Label 
            { 
                Text = "📁 Gestione Trasferimento File & Cartelle (Stile AnyDesk)", 
                Font = new Font("Segoe UI", 12.0f, FontStyle.Bold), 
                ForeColor = Color.White, 
                Location = new Point(16, 10), 
                AutoSize = true 
            };
            pnlHeader.Controls.Add(lblTitle);

            var lblSub = new Label 
            { 
                Text = "Connesso con: " + remoteDeviceName + " (ID: " + remoteArcId + ") • Trascina qui i file oppure usa i comandi per inviarli al PC remoto.", 
                Font = new Font("Segoe UI", 8.5f), 
                ForeColor = Color.FromArgb(148, 163, 184), 
                Location = new Point(17, 36), 
                AutoSize = true 
            };
            pnlHeader.Controls.Add(lblSub);

            var lblInfo = new Label 
            { 
                Text = "I file ricevuti sono salvati in Download\\ArcRemote e pronti negli appunti per Incolla (Ctrl+V).", 
                Font = new Font("Segoe UI", 8.0f, FontStyle.Italic), 
                ForeColor = Color.FromArgb(103, 232, 249), 
                Location = new Point(17, 56), 
                AutoSize = true 
            };
            pnlHeader.Controls.Add(lblInfo);

            // Toolbar Panel
            var pnlToolbar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(20, 30, 48), Padding = new Padding(12, 6, 12, 6) };

            btnSendFiles = new Button 
            { 
                Text = "📄 Invia File...", 
                Location = new Point(12, 7), 
                Size = new Size(115, 30), 
                BackColor = Color.FromArgb(0, 112, 186), 
                ForeColor = Color.White, 
                FlatStyle = FlatStyle.Flat, 
                Cursor = Cursors.Hand, 
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold) 
            };
            btnSendFiles.FlatAppearance.BorderSize = 0;
            btnSendFiles.Click += (s, e) => SelectAndSendFiles();
            pnlToolbar.Controls.Add(btnSendFiles);

            btnSendFolder = new Button 
            { 
                Text = "📁 Invia Cartella...", 
                Location = new Point(135, 7), 
                Size = new Size(130, 30), 
                BackColor = Color.FromArgb(30, 45, 75), 
                ForeColor = Color.FromArgb(220, 230, 255), 
                FlatStyle = FlatStyle.Flat, 
                Cursor = Cursors.Hand, 
                Font = new Font("Segoe UI", 9.0f) 
            };
            btnSendFolder.FlatAppearance.BorderSize = 0;
            btnSendFolder.Click += (s, e) => SelectAndSendFolder();
            pnlToolbar.Controls.Add(btnSendFolder);

            btnOpenFolder = new Button 
            { 
                Text = "📂 Apri Cartella Ricevuti", 
                Location = new Point(273, 7), 
                Size = new Size(165, 30), 
                BackColor = Color.FromArgb(30, 45, 75), 
                ForeColor = Color.FromArgb(220, 230, 255), 
                FlatStyle = FlatStyle.Flat, 
                Cursor = Cursors.Hand, 
                Font = new Font("Segoe UI", 9.0f) 
            };
            btnOpenFolder.FlatAppearance.BorderSize = 0;
            btnOpenFolder.Click += (s, e) =>
            {
                try { ArcRemoteForm.OpenWithDefaultProgram(ArcRemoteForm.GetIncomingTransfersFolder()); }
                catch { }
            };
            pnlToolbar.Controls.Add(btnOpenFolder);

            var btnLog = new Button 
            { 
                Text = "📋 Log", 
                Location = new Point(446, 7), 
                Size = new Size(70, 30), 
                BackColor = Color.FromArgb(30, 45, 75), 
                ForeColor = Color.FromArgb(220, 230, 255), 
                FlatStyle = FlatStyle.Flat, 
                Cursor = Cursors.Hand, 
                Font = new Font("Segoe UI", 9.0f) 
            };
            btnLog.FlatAppearance.BorderSize = 0;
            btnLog.Click += (s, e) => ArcLogger.OpenLog();
            pnlToolbar.Controls.Add(btnLog);

            // Bottom Progress Panel
            var pnlBottom = new Panel { Dock = DockStyle.Bottom, Width = this.ClientSize.Width, Height = 85, BackColor = Color.FromArgb(30, 41, 59), Padding = new Padding(16, 10, 16, 10) };
            
            lblCurrentStatus = new Label 
            { 
                Text = "Pronto. Trascina i file qui oppure usa i pulsanti sopra per avviare il trasferimento.", 
                Location = new Point(16, 10), 
                AutoSize = true, 
                Font = new Font("Segoe UI", 9.0f), 
                ForeColor = Color.FromArgb(203, 213, 225) 
            };
            pnlBottom.Controls.Add(lblCurrentStatus);

            pbCurrent = new ProgressBar 
            { 
                Location = new Point(16, 36), 
                Size = new Size(580, 22), 
                Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right), 
                Minimum = 0, 
                Maximum = 100, 
                Value = 0 
            };
            pnlBottom.Controls.Add(pbCurrent);

            btnCancel = new Button 
            { 
                Text = "✕ Annulla", 
                Location = new Point(608, 35), 
                Size = new Size(95, 25), 
                Anchor = (AnchorStyles.Top | AnchorStyles.Right), 
                BackColor = Color.FromArgb(185, 28, 28), 
                ForeColor = Color.White, 
                FlatStyle = FlatStyle.Flat, 
                Cursor = Cursors.Hand, 
                Enabled = false 
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Click += (s, e) => CancelCurrentTransfer();
            pnlBottom.Controls.Add(btnCancel);

            // Main List View Grid
            lvTransfers = new ListView 
            { 
                Dock = DockStyle.Fill, 
                View = View.Details, 
                FullRowSelect = true, 
                GridLines = true, 
                BackColor = Color.FromArgb(15, 23, 42), 
                ForeColor = Color.White, 
                Font = new Font("Segoe UI", 9.0f), 
                BorderStyle = BorderStyle.None, 
                AllowDrop = true 
            };
            lvTransfers.Columns.Add("Elemento", 280);
            lvTransfers.Columns.Add("Dimensione", 95);
            lvTransfers.Columns.Add("Direzione", 80);
            lvTransfers.Columns.Add("Progresso", 85);
            lvTransfers.Columns.Add("Stato", 140);

            this.DragEnter += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                    e.Effect = DragDropEffects.Copy;
            };
            this.DragDrop += (s, e) =>
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0)
                {
                    var strCol = new StringCollection();
                    strCol.AddRange(files);
                    SendCollection(strCol);
                }
            };

            // Let list view also accept drags for instant upload
            lvTransfers.DragEnter += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                    e.Effect = DragDropEffects.Copy;
            };
            lvTransfers.DragDrop += (s, e) =>
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0)
                {
                    var strCol = new StringCollection();
                    strCol.AddRange(files);
                    SendCollection(strCol);
                }
            };

            this.Controls.Add(lvTransfers);
            this.Controls.Add(pnlBottom);
            this.Controls.Add(pnlToolbar);
            this.Controls.Add(pnlHeader);
        }

        private void SelectAndSendFiles()
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Title = "Seleziona i file da inviare a " + remoteDeviceName;
                ofd.Multiselect = true;
                ofd.Filter = "Tutti i file (*.*)|*.*";
                // Sends only when the dialog is confirmed with at least one file selected.
                if (ofd.ShowDialog(this) == DialogResult.OK && ofd.FileNames.Length > 0)
                {
                    var col = new StringCollection();
                    col.AddRange(ofd.FileNames);
                    SendCollection(col);
                }
            }
        }

        private void SelectAndSendFolder()
        {
            using (var fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Seleziona la cartella da inviare (verrà compressa e trasferita automaticamente):";
                if (fbd.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(fbd.SelectedPath))
                {
                    var col = new StringCollection();
                    col.Add(fbd.SelectedPath);
                    SendCollection(col);
                }
            }
        }

        public void SendCollection(StringCollection paths)
        {
            // Returns without adding rows when there is nothing to send or no sender.
            if (paths == null || paths.Count == 0 || wsSender == null) return;

            // Each send gets a fresh token source and re-enables Cancel.
            currentCts = new CancellationTokenSource();
            btnCancel.Enabled = true;

            // Initialize rows
            foreach (string p in paths)
            {
                // The row's first column holds only the last path segment, and the callbacks find
                // rows by this name.
                string name = Path.GetFileName(p);
                string sz = "--";
                // Shows a formatted byte size for an existing file, "Cartella" for a directory,
                // and "--" for anything else.
                if (File.Exists(p))
                    sz = ArcRemoteForm.FormatBytes(new FileInfo(p).Length);
                else if (Directory.Exists(p))
                    sz = "Cartella";

                var row = new ListViewItem(new[] { name, sz, "Invio", "0%", "In coda..." });
                // Stores the full path on the row, since the visible text keeps only the name.
                row.Tag = p;
                lvTransfers.Items.Add(row);
            }

            ArcRemoteForm.SendFilesOverNetwork(paths, wsSender, 
                (name, sent, total, pct, speed) =>
                {
                    // Callbacks can run after the form is closed, so they return early once it is
                    // disposed; otherwise BeginInvoke posts the update to the UI thread.
                    if (this.IsDisposed) return;
                    this.BeginInvoke((Action)(() =>
                    {
                        // The percentage goes straight into Value, which accepts only 0 to 100.
                        pbCurrent.Value = pct;
                        lblCurrentStatus.Text = string.Format("Invio {0}: {1}% ({2} / {3}) - {4:F1} KB/s", name, pct, ArcRemoteForm.FormatBytes(sent), ArcRemoteForm.FormatBytes(total), speed);
                        
                        foreach (ListViewItem item in lvTransfers.Items)
                        {
                            // Only the first row whose name matches is updated.
                            if (item.Text == name)
                            {
                                item.SubItems[3].Text = pct + "%";
                                item.SubItems[4].Text = speed > 0 ? string.Format("{0:F1} KB/s", speed) : "In corso...";
                                break;
                            }
                        }
                    }));
                },
                (name, ok) =>
                {
                    if (this.IsDisposed) return;
                    this.BeginInvoke((Action)(() =>
                    {
                        // On failure the bar keeps its last value, and the row shows "--" and
                        // turns red.
                        btnCancel.Enabled = false;
                        if (ok)
                        {
                            lblCurrentStatus.Text = string.Format("✓ Completato invio di: {0}", name);
                            pbCurrent.Value = 100;
                        }
                        else
                        {
                            lblCurrentStatus.Text = string.Format("✕ Annullato o fallito: {0}", name);
                        }

                        foreach (ListViewItem item in lvTransfers.Items)
                        {
                            if (item.Text == name)
                            {
                                item.SubItems[3].Text = (ok ? "100%" : "--");
                                item.SubItems[4].Text = ok ? "✓ Completato" : "✕ Annullato";
                                item.ForeColor = ok ? Color.FromArgb(52, 211, 153) : Color.FromArgb(248, 113, 113);
                                break;
                            }
                        }
                    }));
                },
                currentCts.Token
            );
        }

        /// <summary>
        /// Only signals the token; the row is marked as cancelled when the completion callback
        /// later reports failure.
        /// </summary>
        private void CancelCurrentTransfer()
        {
            if (currentCts != null)
            {
                currentCts.Cancel();
                lblCurrentStatus.Text = "Annullamento trasferimento in corso...";
                btnCancel.Enabled = false;
            }
        }
    }
}
