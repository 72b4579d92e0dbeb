/*
 * Lets a list view's cells be edited in place. A click, or a double-click when
 * DoubleClickActivation is set, on a cell raises SubItemClicked with the row and column index. A
 * handler may then call StartEditing with any control of the form, which is laid over that cell.
 * Enter, or focus leaving the control, commits through SubItemEndEditing, while Escape discards
 * the edit. The single editor field means at most one edit is open, and starting another commits
 * the current one first. ListViewComparer is separate: an IComparer for sorting rows by one
 * column.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace ListViewEx
{
    public delegate void SubItemEventHandler(object sender, SubItemEventArgs e);

    public delegate void SubItemEndEditingEventHandler(object sender, SubItemEndEditingEventArgs e);

    public class SubItemEventArgs : EventArgs
    {
        public SubItemEventArgs(ListViewItem item, int subItem)
        {
            Item = item;
            SubItem = subItem;
        }

        public ListViewItem Item { get; private set; }

        /// <summary>
        /// Index into Item.SubItems, where 0 is the first column, the item's own text.
        /// </summary>
        public int SubItem { get; private set; }
    }

    public class SubItemEndEditingEventArgs : SubItemEventArgs
    {
        public SubItemEndEditingEventArgs(ListViewItem item, int subItem, string displayText) : base(item, subItem)
        {
            DisplayText = displayText;
        }

        /// <summary>
        /// Starts as the editor's text. A SubItemEndEditing handler may overwrite it, and whatever
        /// it holds afterwards becomes the cell's text.
        /// </summary>
        public string DisplayText { get; set; }
    }

    // A ListView whose cells can be clicked and edited in place with a control of the form's.
    public class ListViewEx : ListView
    {
        /// <summary>
        /// Non-null only while an edit is open. EndEditing clears it first, so a second EndEditing
        /// call for the same edit (say from Leave after Enter) returns at once.
        /// </summary>
        private Control editor;
        private ListViewItem editItem;
        private int editSubItem;

        public event SubItemEventHandler SubItemClicked;
        public event SubItemEndEditingEventHandler SubItemEndEditing;

        public bool DoubleClickActivation { get; set; }

        public void StartEditing(Control editor, ListViewItem item, int subItem)
        {
            // Commits any edit still open, so its handlers are detached before this editor's
            // handlers are attached.
            EndEditing(true);
            // Sub-item bounds are in this list view's client coordinates. Going through screen
            // coordinates places the editor over the cell within its own parent, such as the form.
            // The editor must already have a parent, or this line throws.
            editor.Bounds = editor.Parent.RectangleToClient(RectangleToScreen(item.SubItems[subItem].Bounds));
            editor.Text = item.SubItems[subItem].Text;
            this.editor = editor;
            editItem = item;
            editSubItem = subItem;
            // Handlers are attached per edit and removed in EndEditing, so reusing one control for
            // many edits doesn't stack them.
            editor.KeyDown += Editor_KeyDown;
            editor.Leave += Editor_Leave;
            editor.Visible = true;
            editor.BringToFront();
            editor.Focus();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (!DoubleClickActivation)
            {
                Activate(e.Location);
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (DoubleClickActivation)
            {
                Activate(e.Location);
            }
        }

        private void Activate(Point location)
        {
            // HitTest can find a row but no sub-item, for example right of the last column. Then
            // no event is raised.
            ListViewHitTestInfo hit = HitTest(location);
            if (hit.Item != null && hit.SubItem != null)
            {
                SubItemClicked?.Invoke(this, new SubItemEventArgs(hit.Item, hit.Item.SubItems.IndexOf(hit.SubItem)));
            }
        }

        private void Editor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
            {
                // Keeps the key from reaching the editor as input.
                e.SuppressKeyPress = true;
                // Escape ends the edit without raising SubItemEndEditing, so the cell keeps its
                // old text.
                EndEditing(e.KeyCode == Keys.Enter);
            }
        }

        private void Editor_Leave(object sender, EventArgs e)
        {
            EndEditing(true);
        }

        // With accept, SubItemEndEditing gets the editor's text and the cell shows its DisplayText.
        private void EndEditing(bool accept)
        {
            Control ended = editor;
            if (ended == null)
            {
                return;
            }
            // Cleared before the editor is hidden. Hiding a focused control can raise Leave, and
            // its EndEditing call then finds no editor and returns instead of committing twice.
            editor = null;
            ended.KeyDown -= Editor_KeyDown;
            ended.Leave -= Editor_Leave;
            string text = ended.Text;
            ended.Visible = false;
            if (accept)
            {
                SubItemEndEditingEventArgs e = new SubItemEndEditingEventArgs(editItem, editSubItem, text);
                SubItemEndEditing?.Invoke(this, e);
                // With no handler, or one that leaves DisplayText alone, the cell gets the
                // editor's text unchanged.
                editItem.SubItems[editSubItem].Text = e.DisplayText;
            }
        }
    }

    // Orders rows by one column's text, as numbers where both are numbers.
    public class ListViewComparer : IComparer
    {
        private readonly int column;
        private readonly SortOrder order;

        public ListViewComparer(int column, SortOrder order)
        {
            this.column = column;
            this.order = order;
        }

        public int Compare(object x, object y)
        {
            // column must be a valid sub-item index on both rows, or SubItems[column] throws
            // ArgumentOutOfRangeException.
            string a = ((ListViewItem)x).SubItems[column].Text;
            string b = ((ListViewItem)y).SubItems[column].Text;
            long numberA, numberB;
            // Both texts must parse as long to compare as numbers: "9" against "10" gives 9 < 10.
            // For "9" against "10a", string.Compare orders by text, so "10a" comes first.
            int result = long.TryParse(a, out numberA) && long.TryParse(b, out numberB) ? numberA.CompareTo(numberB) : string.Compare(a, b);
            // Only Descending reverses the order; Ascending and None both sort ascending.
            return order == SortOrder.Descending ? -result : result;
        }
    }
}
