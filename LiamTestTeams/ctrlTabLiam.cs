/*
 * A user control that shows a tree of TreeNodeBase objects, which loads each level only when it is
 * needed, with a details box and an error box beside it. Refresh fills the top level from a
 * TreeNodeRoot. Selecting a node that is not yet resolved runs UpdateNode, which resolves the
 * node, replaces its children and shows its info text. The context menu can force a re-resolve,
 * export JSON, add or remove permissions, or reload a node by its UID. The handlers that await
 * node work disable the tree and show a wait cursor while they wait. Messages from getLastError
 * reach the user through ShowErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

using LORDALIX.Logging;
using LORDALIX.LIAM;
using LORDALIX.Configuration;

namespace LiamTestTeams
{
    public partial class ctrlTabLiam : UserControl
    {
        public ctrlTabLiam()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets the header label above the tree, which the designer initialises to "MS Teams:".
        /// </summary>
        public void SetTitle(string Title) {
            labelTitel.Text = Title;
        }

        /// <summary>
        /// The tree is cleared before the root is awaited, so it stays empty while the root
        /// resolves, and it stays empty if the root returns null.
        /// </summary>
        public async Task Refresh(TreeNodeRoot RootNode) {
            treeViewTeams.Nodes.Clear();

            List<TreeNodeBase> listGroups = await RootNode.ResolveAsync();
            // Called even when resolving succeeds, so that an empty message hides the error box
            // left from an earlier call.
            ShowErrorMessage(RootNode.getLastError());
            if (listGroups == null)
                return;

            foreach (var Entry in listGroups) {
                // Top-level nodes get no children here and are drawn gray; their children are
                // loaded the first time the node is selected.
                TreeNode Node = new TreeNode(Entry.ToString()) {
                    ImageIndex = Entry.ImageIndex(),
                    SelectedImageIndex = Entry.ImageIndex(),
                    Tag = Entry,
                    ForeColor = Color.Gray
                };
                treeViewTeams.Nodes.Add(Node);
            }
        }

        /// <summary>
        /// On every selection, the three context-menu items are enabled or disabled according to
        /// what the node supports. A node with no Tag only clears the details box and leaves the
        /// menu items as they were.
        /// </summary>
        private async void treeViewTeams_AfterSelect(object sender, TreeViewEventArgs e) {
            if (treeViewTeams.SelectedNode == null || treeViewTeams.SelectedNode.Tag == null) {
                textBoxDetails.Text = "";
                return;
            }

            var NodeInfo = treeViewTeams.SelectedNode.Tag as TreeNodeBase;
            if (NodeInfo != null) {
                if (NodeInfo.SupportPermissionAdd())
                    toolStripMenuItemAddPermission.Enabled = true;
                else
                    toolStripMenuItemAddPermission.Enabled = false;

                // Remove stays available if the node supports either form of removal; the Remove
                // handler tries direct removal first.
                if ((NodeInfo.SupportPermissionRemoveDirect()) || (NodeInfo.SupportPermissionRemoveByValue()))
                    toolStripMenuItemRemovePermission.Enabled = true;
                else
                    toolStripMenuItemRemovePermission.Enabled = false;

                if (NodeInfo.GetUID() != null)
                    toolStripMenuItemLoadFromUID.Enabled = true;
                else
                    toolStripMenuItemLoadFromUID.Enabled = false;

                // A resolved node only shows its stored info text. An unresolved node is resolved
                // once, with the tree disabled so that another selection cannot start a second
                // resolve during the await.
                if (NodeInfo.IsResolved()) {
                    textBoxDetails.Text = NodeInfo.GetInfoText();
                }
                else {
                    this.Cursor = Cursors.WaitCursor;
                    treeViewTeams.Enabled = false;
                    // Exceptions are caught here so that the tree is re-enabled and the cursor is
                    // reset after any failure.
                    try {
                        await UpdateNode(treeViewTeams.SelectedNode);
                    }
                    catch { }
                    treeViewTeams.Enabled = true;
                    this.Cursor = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Resolves the node in Tag and rebuilds its children, passing ResolveAlways on to
        /// ResolveAsync so that callers can force a fresh read of an already resolved node. Image
        /// index 7 is the "Error_32.png" entry of imageList1, and it marks a node whose Tag is
        /// missing, whose resolve returned null, or whose resolve threw.
        /// </summary>
        private async Task UpdateNode(System.Windows.Forms.TreeNode Node, bool ResolveAlways = false) {
            try {
                // Old children are removed first, so a failed resolve leaves the node with no
                // children and the error image.
                Node.Nodes.Clear();
                var NodeInfo = Node.Tag as TreeNodeBase;
                if (NodeInfo == null) {
                    Node.Text = "- Error -";
                    Node.ImageIndex = 7;
                    Node.SelectedImageIndex = 7;
                    return;
                }

                List<TreeNodeBase> SubItems = await NodeInfo.ResolveAsync(ResolveAlways); 
                // The error box and the details are updated from this node after each resolve,
                // which replaces any message shown before.
                ShowErrorMessage(NodeInfo.getLastError());
                textBoxDetails.Text = NodeInfo.GetInfoText();
                if (SubItems != null) {
                    Node.ImageIndex = NodeInfo.ImageIndex();
                    Node.SelectedImageIndex = Node.ImageIndex;

                    // BeginUpdate stops the tree from redrawing during the adds, and the finally
                    // block makes sure EndUpdate always runs, even if adding a child throws.
                    treeViewTeams.BeginUpdate();
                    try {
                        foreach (TreeNodeBase Entry in SubItems) {
                            TreeNode ChildNode = new TreeNode(Entry.ToString()) {
                                Tag = Entry,
                                ImageIndex = Entry.ImageIndex(),
                                SelectedImageIndex = Entry.ImageIndex()
                            };
                            // Black marks a child that is already resolved and gray one that still
                            // resolves on selection. The parent turns black once its children are
                            // in place.
                            if (Entry.AutoResolved())
                                ChildNode.ForeColor = Color.Black;
                            else
                                ChildNode.ForeColor = Color.Gray;
                            Node.Nodes.Add(ChildNode);
                        }
                        Node.Expand();
                        Node.ForeColor = Color.Black;
                    }
                    catch (Exception E) {
                        cLogManager.LogException(E);
                    }
                    finally {
                        treeViewTeams.EndUpdate();
                    }
                }
                else {
                    Node.ImageIndex = 7;
                    Node.SelectedImageIndex = 7;
                }
            }
            catch (Exception E) {
                cLogManager.LogException(E);
                Node.ImageIndex = 7;
                Node.SelectedImageIndex = 7;
            }
        }

        /// <summary>
        /// Writes the node's JSON to a LiamTestTeams folder under the temp path and opens it in an
        /// editor. An empty or blank JSON string does nothing.
        /// </summary>
        private void toolStripMenuItemGetJson_Click(object sender, EventArgs e) {
            try
            {
                if (treeViewTeams.SelectedNode == null)
                    return;
                TreeNodeBase NodeInfo = treeViewTeams.SelectedNode.Tag as TreeNodeBase;
                if (NodeInfo == null)
                    return;
                string Json = NodeInfo.GetJson();
                if (string.IsNullOrWhiteSpace(Json))
                    return;
                string Filename = Path.GetTempPath();
                Filename = Path.Combine(Filename, "LiamTestTeams");
                Directory.CreateDirectory(Filename);

                // The file name is the node's display text passed through
                // cLogManager.BuildFileName with '_', so selecting the same node twice overwrites
                // the same file.
                string NodeFilename = cLogManager.BuildFileName(treeViewTeams.SelectedNode.Text, '_') + ".json";
                Filename = Path.Combine(Filename, NodeFilename);
                File.WriteAllText(Filename, Json);

                // Notepad++ is looked for first under %ProgramFiles% and then under
                // %ProgramFiles(x86)%, and Windows Notepad is used if neither exists.
                string SubProg = Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Notepad++\notepad++.exe");
                if (!File.Exists(SubProg))
                    SubProg = Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Notepad++\notepad++.exe");
                if (!File.Exists(SubProg))
                    SubProg = Environment.ExpandEnvironmentVariables(@"%windir%\notepad.exe");

                // With UseShellExecute off, FileName must be a full program path. The quotes keep
                // a path with spaces together as one argument.
                ProcessStartInfo StartInfo = new ProcessStartInfo
                {
                    FileName = SubProg,
                    Arguments = "\"" + Filename + "\"",
                    UseShellExecute = false
                };
                Process.Start(StartInfo);
            }
            catch (Exception E) {
                cLogManager.LogException(E);
            }
        }

        /// <summary>
        /// Re-resolves the selected node with ResolveAlways set, so its children and info are read
        /// again even if it was resolved before.
        /// </summary>
        private async void ToolStripMenuItemRefresh_Click(object sender, EventArgs e) {
            try {
                if (treeViewTeams.SelectedNode == null)
                    return;
                var NodeInfo = treeViewTeams.SelectedNode.Tag as TreeNodeBase;
                if (NodeInfo == null)
                    return;

                this.Cursor = Cursors.WaitCursor;
                treeViewTeams.Enabled = false;
                await UpdateNode(treeViewTeams.SelectedNode, true);
            }
            catch (Exception E) {
                cLogManager.LogException(E);
            }
            finally {
                treeViewTeams.Enabled = true;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Builds the role list of the input dialog from ValidPermissionRoles. It does nothing if
        /// the node cannot add permissions or offers no roles.
        /// </summary>
        private async void toolStripMenuItemAddPermission_Click(object sender, EventArgs e) {
            try {
                if (treeViewTeams.SelectedNode == null)
                    return;

                var NodeInfo = treeViewTeams.SelectedNode.Tag as TreeNodeBase;
                if (NodeInfo == null)
                    return;

                if (!NodeInfo.SupportPermissionAdd())
                    return;

                var ValidRoles = NodeInfo.ValidPermissionRoles();
                if (ValidRoles == null || ValidRoles.Count == 0)
                    return;

                using frmPermissionInput dlgInput = new frmPermissionInput();
                dlgInput.comboBoxRole.Items.Clear();
                foreach (eLiamAccessRoles Entry in ValidRoles)
                    dlgInput.comboBoxRole.Items.Add(Entry);

                var Retval = dlgInput.ShowDialog();
                if (Retval != DialogResult.OK)
                    return;

                string User = dlgInput.textBoxEmail.Text.Trim();
                // The role is the selected item of ValidPermissionRoles. No selection (-1) cancels
                // silently.
                if (dlgInput.comboBoxRole.SelectedIndex < 0)
                    return;
                eLiamAccessRoles Role = (eLiamAccessRoles)dlgInput.comboBoxRole.SelectedItem;

                this.Cursor = Cursors.WaitCursor;
                treeViewTeams.Enabled = false;
                // The error is read straight after AddPermission because UpdateNode shows the
                // node's error after resolving, which would hide this message. The saved message
                // is shown again once the refresh is done.
                await NodeInfo.AddPermission(Role, User);
                string LastMessage = NodeInfo.getLastError();

                await Task.Delay(100);
                await UpdateNode(treeViewTeams.SelectedNode, true);
                if (!string.IsNullOrEmpty(LastMessage))
                    ShowErrorMessage(LastMessage);
            }
            catch (Exception E) {
                cLogManager.LogException(E);
            }
            finally {
                treeViewTeams.Enabled = true;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Direct removal acts on the selected node itself, so its parent is re-resolved to drop it
        /// from the list. Removal by value asks for a role and a user, then re-resolves the
        /// selected node, as AddPermission does.
        /// </summary>
        private async void toolStripMenuItemRemovePermission_Click(object sender, EventArgs e) {
            try {
                if (treeViewTeams.SelectedNode == null)
                    return;
                var NodeInfo = treeViewTeams.SelectedNode.Tag as TreeNodeBase;
                if (NodeInfo == null)
                    return;

                if (NodeInfo.SupportPermissionRemoveDirect()) {
                    this.Cursor = Cursors.WaitCursor;
                    treeViewTeams.Enabled = false;
                    await NodeInfo.RemovePermissionDirect();
                    // The error is saved before UpdateNode for the same reason as in the Add
                    // handler.
                    string LastDirectMessage = NodeInfo.getLastError();

                    await Task.Delay(100);
                    await UpdateNode(treeViewTeams.SelectedNode.Parent, true);
                    if (!string.IsNullOrEmpty(LastDirectMessage))
                        ShowErrorMessage(LastDirectMessage);
                    return;
                }

                if (!NodeInfo.SupportPermissionRemoveByValue())
                    return;

                var ValidRoles = NodeInfo.ValidPermissionRoles();
                if (ValidRoles == null || ValidRoles.Count == 0)
                    return;

                using frmPermissionInput dlgInput = new frmPermissionInput();
                dlgInput.comboBoxRole.Items.Clear();
                foreach (eLiamAccessRoles Entry in ValidRoles)
                    dlgInput.comboBoxRole.Items.Add(Entry);

                var Retval = dlgInput.ShowDialog();
                if (Retval != DialogResult.OK)
                    return;

                string User = dlgInput.textBoxEmail.Text.Trim();
                // Only the first two roles of the list can be removed by value. A third entry or no
                // selection cancels without a message.
                if (dlgInput.comboBoxRole.SelectedIndex < 0 || dlgInput.comboBoxRole.SelectedIndex > 1)
                    return;
                eLiamAccessRoles Role = (eLiamAccessRoles)dlgInput.comboBoxRole.SelectedItem;
                this.Cursor = Cursors.WaitCursor;
                treeViewTeams.Enabled = false;
                await NodeInfo.RemovePermissionByValue(Role, User);
                string LastMessage = NodeInfo.getLastError();

                await Task.Delay(100);
                await UpdateNode(treeViewTeams.SelectedNode, true);
                if (!string.IsNullOrEmpty(LastMessage))
                    ShowErrorMessage(LastMessage);
            }
            catch (Exception E) {
                cLogManager.LogException(E);
            }
            finally {
                treeViewTeams.Enabled = true;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Runs through Invoke so that it can be called from continuations off the UI thread. It
        /// also resizes the details box around the error box. Using the designer sizes (error box
        /// Top 209 and Bottom 290, details Top 26), showing the box gives the details box a height
        /// of 209-26-1 = 182. Hiding it restores 290-26 = 264, the height set by the designer.
        /// </summary>
        public void ShowErrorMessage(string Message) {
            this.Invoke((MethodInvoker)delegate {
                if (string.IsNullOrWhiteSpace(Message)) {
                    textBoxErrorMessage.Text = "";
                    textBoxErrorMessage.Visible = false;
                    textBoxDetails.Height = textBoxErrorMessage.Bottom - textBoxDetails.Top;
                }
                else {
                    textBoxErrorMessage.Text = Message;
                    textBoxErrorMessage.Visible = true;
                    textBoxDetails.Height = textBoxErrorMessage.Top - textBoxDetails.Top - 1;
                }
            });
        }

        /// <summary>
        /// Checks that the node can be loaded again from its UID. The result counts only if the
        /// loaded node reports the same UID, and it is then resolved by force and shown with its
        /// child count; for example, 3 children add "child count: 3". In every other case an error
        /// box follows, whose title ends empty when the UID is null. The finally block logs the end
        /// of the method on every path, including early returns.
        /// </summary>
        private async void toolStripMenuItemLoadFromUID_Click(object sender, EventArgs e) {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try {
                if (treeViewTeams.SelectedNode == null)
                    return;
                var NodeInfo = treeViewTeams.SelectedNode.Tag as TreeNodeBase;
                if (NodeInfo == null)
                    return;
                string myUID = NodeInfo.GetUID();
                if (myUID != null) {
                    TreeNodeBase LoadedNode = await NodeInfo.LoadFromUID();
                    if (LoadedNode != null)
                        if (LoadedNode.GetUID() == myUID) {
                            string InfoText = LoadedNode.GetInfoText();
                            List<TreeNodeBase> Children = await LoadedNode.ResolveAsync(true);
                            if (Children != null)
                                InfoText += string.Format("\r\n\r\nchild count: {0}", Children.Count);
                            else
                                InfoText += "\r\n\r\n*** Error resolving child nodes ***";
                            MessageBox.Show(this, InfoText, "Result for '" + LoadedNode.ToString() + "'", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            return;
                        }
                }
                MessageBox.Show(this, "Error loading node from UID", "UID = " + myUID, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception E) {
                cLogManager.LogException(E);
            }
            finally {
                cLogManager.LogMethodEnd(CM);
            }
        }
    }
}
