/*
 * Shows server names under three root groups, filling each group on its first expansion by running
 * its loader delegate off the UI thread. Each root's Tag holds its loader until loading starts.
 * Each server node's Tag holds its name. Selection and double-click copy that name into
 * SelectedServer before raising ServerSelected or ServerActivated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LMEnterpriseTiers
{
    /// <summary>
    /// Left-hand tree: Local Servers / Network Servers / Registered Servers,
    /// populated asynchronously on expand so the UI stays responsive.
    /// Raises ServerSelected on a single click and ServerActivated on a double-click.
    /// </summary>
    internal class ServerBrowseControl : UserControl
    {
        private System.ComponentModel.IContainer components;
        private TreeView tvServers;

        public event EventHandler ServerSelected;
        public event EventHandler ServerActivated;

        public string SelectedServer { get; private set; } = "";

        public ServerBrowseControl()
        {
            InitializeComponent();
            addRootNode("Local Servers", ServerBrowser.getLocalServers);
            addRootNode("Network Servers", ServerBrowser.getNetworkServers);
            addRootNode("Registered Servers", ServerBrowser.getRegisteredServers);
        }

        private void addRootNode(string text, Func<List<string>> loader)
        {
            TreeNode node = new TreeNode(text) { Tag = loader };
            // The placeholder child gives the node an expand glyph, so BeforeExpand fires the
            // first time it is opened.
            node.Nodes.Add(new TreeNode("Searching..."));
            tvServers.Nodes.Add(node);
        }

        private async void tvServers_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            TreeNode node = e.Node;
            Func<List<string>> loader = node.Tag as Func<List<string>>;
            if (loader == null)
                return;

            // Clearing the Tag before the await means a later expand, even mid-load, finds no
            // loader and returns early.
            node.Tag = null; // load only once

            List<string> servers = await Task.Run(loader);
            // The await resumes on the UI thread; if the control was disposed meanwhile, its nodes
            // are left untouched.
            if (this.IsDisposed)
                return;

            node.Nodes.Clear();
            foreach (string name in servers)
                node.Nodes.Add(new TreeNode(name) { Tag = name });

            if (node.Nodes.Count == 0)
                node.Nodes.Add(new TreeNode("(none found)"));
        }

        private void tvServers_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Roots and placeholder nodes have no string Tag, so selecting them sets
            // SelectedServer to "".
            SelectedServer = (e.Node != null) ? (e.Node.Tag as string) ?? "" : "";
            ServerSelected?.Invoke(this, EventArgs.Empty);
        }

        private void tvServers_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Only server nodes activate; double-clicking a group or placeholder does nothing.
            if (e.Node != null && e.Node.Tag is string)
            {
                SelectedServer = (string)e.Node.Tag;
                ServerActivated?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.tvServers = new TreeView();
            this.SuspendLayout();
            //
            // tvServers
            //
            this.tvServers.Dock = DockStyle.Fill;
            this.tvServers.HideSelection = false;
            this.tvServers.Location = new System.Drawing.Point(0, 0);
            this.tvServers.Margin = new Padding(2);
            this.tvServers.Name = "tvServers";
            this.tvServers.Size = new System.Drawing.Size(336, 358);
            this.tvServers.TabIndex = 0;
            this.tvServers.BeforeExpand += new TreeViewCancelEventHandler(this.tvServers_BeforeExpand);
            this.tvServers.AfterSelect += new TreeViewEventHandler(this.tvServers_AfterSelect);
            this.tvServers.NodeMouseDoubleClick += new TreeNodeMouseClickEventHandler(this.tvServers_NodeMouseDoubleClick);
            //
            // ServerBrowseControl
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tvServers);
            this.Margin = new Padding(2);
            this.Name = "ServerBrowseControl";
            this.Size = new System.Drawing.Size(336, 358);
            this.ResumeLayout(false);
        }
    }
}
