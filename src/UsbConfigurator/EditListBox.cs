using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Text.RegularExpressions;
using UsbHid;

namespace UsbConfigurator
{
    /// <summary>
    /// List box shown over a grid cell to pick a value by index. Enabled drives it: enabling shows
    /// it and locks the grid, disabling puts the parameter's value back into the cell and hides it.
    /// </summary>
    class EditListBox : ListBox
    {
         public EditListBox(Form form, DataGridView myGridView)
        {   
            Enabled = false;
            Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            FormattingEnabled = true;
            Location = new System.Drawing.Point(509, 34);
            Name = "listBox1";
            Size = new System.Drawing.Size(75, 17);
            TabIndex = 17;
            Visible = false;
            this.EnabledChanged += new System.EventHandler(this.listBox1_EnabledChanged);
            this.MouseClick += new System.Windows.Forms.MouseEventHandler(this.listBox1_MouseClick);
            this.Leave += new System.EventHandler(this.listBox1_Leave);
            this.KeyPress += new KeyPressEventHandler(this.listBox1_KeyPress);
            gridView = myGridView;
            form.Controls.Add(this);
          
        }

        /// <summary>
        /// A value is kept on leave only when Tag holds an MCUParameter. The disable that follows
        /// shows the parameter's value in the grid's current cell.
        /// </summary>
        private void listBox1_Leave(object sender, EventArgs e)
        {
            if (Tag is MCUParameter)
            {
                MCUParameter param = (MCUParameter)Tag;
                param.Value = SelectedIndex;
            }
            Enabled = false;
        }
  
        /// <summary>
        /// Tag holds the edited cell. The parameter is looked up by row index in the grid's
        /// List&lt;MCUParameter&gt; data source, so rows must stay in list order.
        /// </summary>
        private void listBox1_MouseClick(object sender, MouseEventArgs e)
        {
            if (Tag is DataGridViewCell)
            {
                DataGridViewCell cell = (DataGridViewCell)Tag;
                MCUParameter param = ((List<MCUParameter>)cell.DataGridView.DataSource)[cell.RowIndex];
                // SelectedIndex is -1 when nothing is picked; the value then stays as it was.
                if (SelectedIndex >= 0)
                {
                    param.Value = SelectedIndex;
                    cell.Value = SelectedIndex;
                    // The value text, each character escaped, is used as the cell's format string,
                    // so the cell shows the name in place of the bare number.
                    cell.Style.Format = Regex.Replace(param.ValueText, ".", @"\$&");
                }
                cell.Selected = false;
                Enabled = false;
            }
        }


        /// <summary>
        /// Any key closes the list without picking a value.
        /// </summary>
        private void listBox1_KeyPress(object sender, KeyPressEventArgs e)
        {
            Enabled = false;
        }

        /// <summary>
        /// While the list is enabled the grid is disabled, so only one of them takes input.
        /// </summary>
        private void listBox1_EnabledChanged(object sender, EventArgs e)
        {
            if (Enabled)
            {
                BringToFront();
                Show();
                Select();
                gridView.Enabled = false;
            }
            else
            {
                gridView.Enabled = true;
                Select(); // force value into cell
                gridView.CurrentCell.Value = ((List<MCUParameter>)gridView.DataSource)[gridView.CurrentCell.RowIndex].Value;
                gridView.Update();
                Hide();
            }
        }

        /// <summary>
        /// Places the list over the first selected cell, going from grid coordinates to screen and
        /// then to the parent's client coordinates. Does nothing while hidden; needs at least one
        /// selected cell.
        /// </summary>
        public void Moved()
        {
            if (Visible)
            {
                DataGridViewCell cell = gridView.SelectedCells[0];
                Rectangle colRec = gridView.GetCellDisplayRectangle(cell.ColumnIndex, cell.RowIndex, true);

                Rectangle screen = gridView.RectangleToScreen(colRec);
                Rectangle local = Parent.RectangleToClient(screen);

                Location = new Point(local.X, local.Y);
                Size = PreferredSize;
            }
        }

        /// <summary>
        /// Fits all items, as the callers of PreferredSize expect; Mono's ListBox gives back the
        /// size it was last given.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            int width = 0;
            foreach (object item in Items)
                width = Math.Max(width, TextRenderer.MeasureText(GetItemText(item), Font).Width);
            Size border = Size - ClientSize;
            return new Size(width + border.Width, ItemHeight * Items.Count + border.Height);
        }

        private DataGridView gridView;
    }
}
