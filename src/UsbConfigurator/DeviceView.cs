/*
 * Shows one device's parameter configuration in a tree and a grid and lets the user edit the
 * values. AddDevice resets all state and creates the root node. AddList then adds one folder per
 * list. AddParameter places each parameter under the folder whose index range holds its offset,
 * building tree nodes and parameterList. When the last folder of the last list is complete, a
 * device information node is added and parameterList is bound to the grid. The grid handlers
 * format values, check typed numbers against the parameter range and open a pick list for choice
 * parameters, while TreeViewSelect and gridView_SelectionChanged keep tree and grid selection in
 * step.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Text.RegularExpressions;
using UsbHid;
using UsbHid.Atmel;

namespace UsbConfigurator
{
	class DeviceView
	{
		private TreeView treeView;
		private DataGridView gridView;
		private EditListBox editListBox;
		private MCUConfig config;
		/// <summary>
		/// Number of error entries with a nonzero value that currently have a node in the tree.
		/// </summary>
		private int errorCount;
		private TreeNode deviceNode;
		/// <summary>
		/// Compared with each parameter's ReadAccess and WriteAccess; a parameter above this level
		/// gets no tree node, and one it may not write is shown read-only.
		/// </summary>
		MCUParameterUserLevel userLevel;
        /// <summary>
        /// Regular parameters that have a tree node, in arrival order; it is the grid's data
        /// source, so a grid row index is also an index into this list.
        /// </summary>
        List<MCUParameter> parameterList = new List<MCUParameter>();
		USBIBForm form;

		/// <summary>
		/// Controls are looked up by name through all nested containers; a missing name makes the
		/// [0] index throw and a wrong control type makes the cast throw, and both end up as
		/// "Invalid controls".
		/// </summary>
		public DeviceView(USBIBForm myForm)
		{
            try
            {
                form = myForm;
                treeView = (TreeView)form.Controls.Find("deviceTreeView", true)[0];
                gridView = (DataGridView)form.Controls.Find("deviceGridView", true)[0];
                editListBox = new EditListBox(form, gridView);

                gridView.CellBeginEdit += new DataGridViewCellCancelEventHandler(gridView_CellBeginEdit);
                gridView.CellDoubleClick += new DataGridViewCellEventHandler(gridView_CellDoubleClick);
                gridView.CellFormatting += new DataGridViewCellFormattingEventHandler(gridView_CellFormatting);
                gridView.CellValidating += new DataGridViewCellValidatingEventHandler(gridView_CellValidating);
                gridView.CellClick += new DataGridViewCellEventHandler(gridView_CellClick);
                gridView.EditingControlShowing += new DataGridViewEditingControlShowingEventHandler(gridView_EditingControlShowing);
                gridView.KeyDown += new KeyEventHandler(gridView_KeyDown);
                gridView.DataBindingComplete += new DataGridViewBindingCompleteEventHandler(gridView_DataBindingComplete);
                gridView.Resize += new EventHandler(gridView_Resize);
                gridView.SelectionChanged += new EventHandler(gridView_SelectionChanged);
            }
            catch
            {
                throw new Exception("Invalid controls");
            }
		}

		public MCUConfig Configuration
		{
			get { return config; }
		}
		public MCUParameterUserLevel UserLevel
		{
			get { return userLevel; }
			set { userLevel = value; }
		}
		public int ErrorCount
		{
			get { return errorCount; }
		}

		/// <summary>
		/// Must run before a new device is shown, since AddList and AddParameter only add to the
		/// config, tree and list.
		/// </summary>
		public void Reset()
		{
			gridView.DataSource = null;
			treeView.Nodes.Clear();
			parameterList.Clear();
			errorCount = 0;
			config = new MCUConfig();
		}

		public List<MCUParameter> ParameterList
		{
			get { return parameterList; }
		}

		/// <summary>
		/// The DeviceResponse is kept in the root node's Tag because AddParameter later reads its
		/// ListCount and the device details from there.
		/// </summary>
		public void AddDevice(DeviceResponse device)
		{
			Reset();
			config.Device.Name = device.Device;
			config.Device.SoftwareVersion = device.SoftwareVersion;
			config.Device.HardwareVersion = device.HardwareVersion;
			config.Device.SerialNumber = device.SerialNumber.ToString();
			config.Device.Organization = device.Organization;
			config.Device.Type = device.Type;

			gridView.DataSource = null;

			deviceNode = new TreeNode();
			deviceNode.Name = "Device";
			deviceNode.Tag = device;
			deviceNode.Text = device.ApplicationName + " " + device.PlatformName;

			treeView.Nodes.Clear();
			treeView.Nodes.Add(deviceNode);
			treeView.Enabled = true;
			treeView.Show();
		}
		/// <summary>
		/// Info lists keep the default node colour, error lists are red and every other type is
		/// blue.
		/// </summary>
		public void AddList(ListInfoResponse list)
		{
			// A list read again keeps its folder; its parameters then replace their old entries.
			if (config.Folders.Exists(delegate(MCUFolder f) { return f.FolderIndex == list.Offset; }))
				return;

			TreeNode tn = new TreeNode();
			tn.Name = list.Name;
			tn.Text = list.Name;
			if (list.Type == MCUListType.ErrorInfo)
			{
				tn.ForeColor = Color.Red;
			}
			else if (list.Type == MCUListType.DeviceInfo)
			{
			}
			else
			{
				tn.ForeColor = Color.Blue;
			}
			
			// Tree painting is held back here; AddParameter calls EndUpdate when the folder gets
			// its first shown node or is removed as empty.
			treeView.BeginUpdate();

			deviceNode.Nodes.Add(tn);
			// The list's Offset becomes the folder's FolderIndex, which AddParameter compares with
			// the device's ListCount.
			MCUFolder folder = new MCUFolder(list.Name, list.Offset, list.Type, list.FirstParameterIndex, list.LastParameterIndex);
			config.Folders.Add(folder);

			tn.Tag = folder;
		}
		/// <summary>
		/// Returns the new parameter in every case, but it is only stored and shown when a folder's
		/// range holds its offset.
		/// </summary>
		public MCUParameter AddParameter(ParameterInfoResponse info)
		{
			MCUParameter param = new MCUParameter(info.Name, info.Offset, info.Type, (int)info.DefaultValue, (int)info.MinValue, (int)info.MaxValue);

			MCUFolder parent = null;
			TreeNode treeParent = null;
			// Takes the first folder with FirstParameterIndex <= offset <= LastParameterIndex; for
			// a folder spanning 10 to 19, a parameter at offset 12 lands there.
			foreach (TreeNode node in treeView.Nodes["Device"].Nodes)
			{
				if (node.Tag is MCUFolder && info.Offset >= ((MCUFolder)node.Tag).FirstParameterIndex
					&& info.Offset <= ((MCUFolder)node.Tag).LastParameterIndex)
				{
					parent = (MCUFolder)node.Tag;
					treeParent = node;
					break;
				}
			}
			if (parent != null)
			{
				int index = 0;
				// A parameter read again at an offset already present replaces the old entry,
				// with its tree node and grid row, instead of adding a duplicate.
				while (index < parent.Parameters.Count && parent.Parameters[index].Offset != info.Offset)
				{
					++index;
				}
				param.Value = (int)info.Value;
				param.Folder = parent;
				
				if (index == parent.Parameters.Count)
				{
					parent.Parameters.Add(param);
				}
				else
				{
					// On replacement the old node is removed and, in an error folder, errorCount
					// is lowered, because the code below adds a new node and counts it again.
					foreach (TreeNode node in treeParent.Nodes)
					{
						if (node.Tag == parent.Parameters[index])
						{
							if (parent.Type == MCUListType.ErrorInfo)
								--errorCount;
							node.Remove();
							break;
						}
					}
					parameterList.Remove(parent.Parameters[index]);
					parent.Parameters[index] = param;
				}

				// Error entries with value zero get no node, so only active errors are listed and
				// counted.
				if (param.ReadAccess <= userLevel)
				{
					if (parent.Type != MCUListType.ErrorInfo || info.Value != 0)
					{
						TreeNode tn = new TreeNode();
						tn.Tag = param;
						// Index now points to the slot holding the new parameter, both after an
						// append (old Count) and after a replacement.
						tn.Text = parent.Parameters[index].Name;
						if (parent.Type == MCUListType.DeviceInfo || parent.Type == MCUListType.ErrorInfo)
						{
							if (parent.Type == MCUListType.ErrorInfo)
							{
								tn.ForeColor = Color.Red;
								++errorCount;
							}
							// Info and error entries show their value in the node text and get no
							// grid row; only regular parameters go into parameterList.
							tn.Text += ": " + param.ValueText;
						}
						else
						{
							parameterList.Add(param);
							tn.ForeColor = Color.Blue;
						}
						treeParent.Nodes.Add(tn);
						
						// On a folder's first shown node, painting resumes and the tree is
						// re-expanded so the new entries appear.
						if (treeParent.Nodes.Count == 1)
						{
							treeView.EndUpdate();
							deviceNode.Collapse();
							deviceNode.Expand();
							treeParent.ExpandAll();
						}
					}
				}
				// The folder's last offset has arrived; a folder left with no shown nodes is
				// dropped from the tree.
				if (param.Offset >= parent.LastParameterIndex)
				{
					if (treeParent.Nodes.Count == 0)
					{
						treeParent.Remove();
						treeView.EndUpdate();
					}

					// With ListCount 5, the folder with FolderIndex 4 is the last one (4 + 1 >=
					// 5), so the device information node is built and the grid is bound.
					if (parent.FolderIndex + 1 >= ((DeviceResponse)treeView.Nodes["Device"].Tag).ListCount)
					{
						DeviceResponse response = deviceNode.Tag as DeviceResponse;
						TreeNode tn = new TreeNode();
						tn.Text = tn.Name = "Device Information";
						tn.Nodes.Add("Type", "Type: " + response.Device);
						tn.Nodes.Add("SerialNr", "Serial Number: " + response.SerialNumber.ToString());
                        // SoftwareVersion has no dot, so only leading zeros go: "0102" becomes
                        // "102".
                        tn.Nodes.Add("Software Version", "Software Version: " + response.SoftwareVersion.Replace(".", "").TrimStart('0'));									
						// Removing any earlier node with this key keeps a second pass from adding
						// a duplicate.
						deviceNode.Nodes.RemoveByKey(tn.Name);
						deviceNode.Nodes.Add(tn);
						deviceNode.Collapse();
						deviceNode.Expand();

						gridShowParameters();
					}
				}
			}
			return param;
		}
		/// <summary>
		/// Only the FolderName, Name and Value columns are shown, and Value is the one column left
		/// writable and filling the remaining width.
		/// </summary>
		private void gridShowParameters()
		{
			gridView.DataSource = parameterList;
			foreach (DataGridViewColumn col in gridView.Columns)
			{
				switch (col.Name)
				{
					case "FolderName":
						col.HeaderText = "Folder";
						col.DefaultCellStyle.ForeColor = System.Drawing.Color.Blue;
						col.Visible = true;
						col.ReadOnly = true;
						col.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
						break;
					case "Name":
						col.Visible = true;
						col.ReadOnly = true;
						col.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
						break;
					case "Value":
						col.Visible = true;
						col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
						break;
					default:
						col.Visible = false;
						break;
				}
			}
			gridView.RowHeadersVisible = false;
			gridView.ColumnHeadersVisible = true;
			gridView.MultiSelect = false;
		}

		/// <summary>
		/// Works from the tree's selected node: a parameter node selects the Value cell of the row
		/// with the same offset, and HideSelection is turned off so the tree highlight stays
		/// visible while the grid has focus.
		/// </summary>
		public void TreeViewSelect(TreeNode node)
		{
			if (gridView.DataSource == null)
				return;

			if (treeView.SelectedNode != null && treeView.SelectedNode.Tag is MCUParameter)
			{
				for (int i = 0; i < parameterList.Count; ++i)
				{
					if (parameterList[i].Offset == ((MCUParameter)treeView.SelectedNode.Tag).Offset)
					{
						if (gridView.CurrentCell != null)
						{
							gridView.CurrentCell.Selected = false;
						}
						gridView.Rows[i].Cells["Value"].Selected = true;
						gridView.CurrentCell = gridView.Rows[i].Cells["Value"];
						gridView.CurrentCell.Selected = true;
						treeView.HideSelection = false;
						break;
					}
				}
			}
			else
			{
				treeView.HideSelection = true;
			}
		}

		/// <summary>
		/// A negative row is a header click and is ignored; a click on any other column moves the
		/// selection to the Value cell of that row.
		/// </summary>
		public void EditCell(int row, int column)
		{
			if (row < 0)
				return;

			if (column < 0 || gridView.Columns[column].Name != "Value")
			{
				gridView.CurrentCell.Selected = false;
				gridView.Rows[row].Cells["Value"].Selected = true;
				gridView.CurrentCell = gridView.SelectedCells[0];
			}
			else if (gridView.DataSource is List<MCUParameter> && column >= 0 && gridView.Rows[row].ErrorText == "")
			{
				List<MCUParameter> dataList = (List<MCUParameter>)gridView.DataSource;
				MCUParameter data = dataList[row];

				// Editing needs write access and a non-FlashCode type, and the row must have no
				// pending error text.
				if (data.WriteAccess <= userLevel && data.ValueType != MCUParameterType.FlashCode)
				{
					DataGridViewCell cell = gridView.Rows[row].Cells[column];
					if (data.ValueStrings != null)
					{
						// For choice parameters the stored value is the index into ValueStrings; a
						// value beyond the choices opens nothing.
						if ((int)cell.Value < data.ValueStrings.Length)
						{
							editListBox.Items.Clear();
							editListBox.Items.AddRange(data.ValueStrings);
							editListBox.SelectedIndex = (int)cell.Value;
							editListBox.Tag = cell;

							// The cell rectangle is turned into screen coordinates and back into
							// the list box parent's coordinates so the box covers the cell
							// exactly.
							Rectangle cellScreenRect = gridView.RectangleToScreen(gridView.GetCellDisplayRectangle(cell.ColumnIndex, cell.RowIndex, true));
							Rectangle listBoxRect = editListBox.Parent.RectangleToClient(cellScreenRect);

							editListBox.Location = new Point(listBoxRect.X, listBoxRect.Y);
							editListBox.Size = editListBox.PreferredSize;
							editListBox.Enabled = true;
							editListBox.Visible = true;
						}
					}
					else if(gridView.EditMode == DataGridViewEditMode.EditProgrammatically)
					{
						// Plain numbers are edited in place, with the text selected, only when the
						// grid starts edits from code.
						gridView.BeginEdit(true);
					}
				}
			}
		}
		/// <summary>
		/// Checks numeric entries only; choice parameters are set through the list box instead.
		/// </summary>
		private void gridView_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
		{
			DataGridViewCell cell = this.gridView.Rows[e.RowIndex].Cells[e.ColumnIndex];
			if (gridView.DataSource is List<MCUParameter> && cell.IsInEditMode)
			{
				List<MCUParameter> dataList = (List<MCUParameter>)gridView.DataSource;
				MCUParameter data = dataList[e.RowIndex];

				if (data.ValueStrings == null)
				{
					int newValue;
					if (Int32.TryParse((string)cell.EditedFormattedValue, out newValue))
					{
						// With a range of 0 to 100, typing 150 sets "Out of range", and cancelling
						// keeps the editor open until the value is fixed or the edit is escaped.
						if (newValue < data.MinValue || newValue > data.MaxValue)
						{
							gridView.Rows[e.RowIndex].ErrorText = "Out of range";
							e.Cancel = true;
							parameterErrorMessage((string)cell.EditedFormattedValue, newValue, data);
						}
						else
						{
							gridView.Rows[e.RowIndex].ErrorText = null;
						}
					}
					else
					{
						gridView.Rows[e.RowIndex].ErrorText = "Invalid format";
						e.Cancel = true;
						// MinValue is passed as the value so the message gives its example values
						// from the low end of the range.
						parameterErrorMessage((string)cell.EditedFormattedValue, data.MinValue, data);
					}
				}
			}
		}

		/// <summary>
		/// Rows with error text keep their current style until the error is cleared.
		/// </summary>
		private void gridView_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
		{
			if (gridView.DataSource is List<MCUParameter> && e.ColumnIndex >= 0 && gridView.Rows[e.RowIndex].ErrorText == "")
			{
				List<MCUParameter> dataList = (List<MCUParameter>)gridView.DataSource;
				MCUParameter data = dataList[e.RowIndex];
				DataGridViewCell cell = gridView.Rows[e.RowIndex].Cells[e.ColumnIndex];

				if (gridView.Columns[e.ColumnIndex].Name == "FolderName")
				{
					// Folder names on every row but the folder's first parameter get white text,
					// so each name is marked only once per folder.
					if (data != data.Folder.Parameters[0])
					{
						cell.Style.ForeColor = Color.White;
					}
				}
				else if (gridView.Columns[e.ColumnIndex].Name == "Value")
				{
					// The choice text, each character escaped, is used as the format string, so the
					// cell shows that text in place of the number.
					if (data.ValueStrings != null && data.Value < data.ValueStrings.Length)
						cell.Style.Format = Regex.Replace(data.ValueText, ".", @"\$&");
					else if (data.Unit != null)
						cell.Style.Format = String.Format(@"0 '{0}'", data.Unit);
					else
						cell.Style.Format = "";
					// Changed values turn yellow; unchanged ones are blue-grey when read-only for
					// this user and aquamarine when writable.
					if (data.GetState() == MCUParameter.State.Changed)
					{
						cell.Style.BackColor = Color.Yellow;
					}
					else
					{
						cell.Style.BackColor = data.WriteAccess > userLevel ? Color.LightSteelBlue : Color.Aquamarine;
					}
					form.EnableWriteButtons(true);
				}
			}
		}

		/// <summary>
		/// Value cells are read-only when the user may not write them, and also for choice
		/// parameters, which only change through the list box.
		/// </summary>
		private void gridView_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
		{
			gridView.Columns["Name"].DefaultCellStyle.BackColor = System.Drawing.Color.LightSteelBlue;
			gridView.Columns["Value"].DefaultCellStyle.BackColor = System.Drawing.Color.LightSteelBlue;

			foreach (DataGridViewRow row in gridView.Rows)
			{
				DataGridViewCell cell = row.Cells["Value"];
				MCUParameter data = (MCUParameter)row.DataBoundItem;
				if (data.WriteAccess > userLevel || data.ValueStrings != null)
				{
					cell.ReadOnly = true;
				}
			}
			// The grid row is the selected node's parameter in parameterList; info and error
			// entries have no row.
			int currRow = treeView.SelectedNode == null ? -1 : parameterList.IndexOf(treeView.SelectedNode.Tag as MCUParameter);
			if (currRow >= 0)
			{
				if (gridView.CurrentCell != null)
				{
					gridView.CurrentCell.Selected = false;
				}
				gridView.Rows[currRow].Cells["Value"].Selected = true;
				gridView.CurrentCell = gridView.SelectedCells[0];
			}
			form.EnableWriteButtons(true);
		}
		private void gridView_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
		{
			EditCell(e.RowIndex, e.ColumnIndex);
		}

		/// <summary>
		/// The edited cell turns white; formatting sets its colour again once editing ends.
		/// </summary>
		private void gridView_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
		{
			gridView.Rows[e.RowIndex].Cells[e.ColumnIndex].Style.BackColor = Color.White;
		}

		/// <summary>
		/// Strips everything but digits from the shown text, so "25 ms" is edited as "25".
		/// </summary>
		private void gridView_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
		{
			TextBox tb = e.Control as TextBox;
			if (tb != null)
			{
				string txt = "";
				foreach (char tmp in tb.Text)
					if (Char.IsDigit(tmp))
						txt += tmp;
				tb.Text = txt;

				// The grid may reuse its text box, so the handler is taken off before it is attached.
				tb.KeyPress -= new KeyPressEventHandler(txtbox_KeyPress);
				tb.KeyPress += new KeyPressEventHandler(txtbox_KeyPress);
			}
		}
		/// <summary>
		/// Enter opens an edit on the current cell and is marked handled, so the selection does not
		/// move down a row.
		/// </summary>
		private void gridView_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Enter)
			{
				EditCell(gridView.CurrentCell.RowIndex, gridView.CurrentCell.ColumnIndex);
				e.Handled = true;
			}
		}
		private void gridView_CellClick(object sender, DataGridViewCellEventArgs e)
		{
		}
		/// <summary>
		/// Finds the tree node for the current row by offset and selects it, or its folder when the
		/// folder is collapsed; any exception, such as an unbound grid or no matching node, is
		/// ignored.
		/// </summary>
		private void gridView_SelectionChanged(object sender, EventArgs e)
		{
			if (treeView.Enabled == true && gridView.CurrentCell != null)
			{
				try
				{
					List<MCUParameter> dataList = gridView.DataSource as List<MCUParameter>;
					MCUParameter data = dataList[gridView.CurrentCell.RowIndex];

					TreeNode node = GetTreeViewParameterNode(data.Offset);

					if (node.Parent.IsExpanded)
						treeView.SelectedNode = node;
					else
						treeView.SelectedNode = node.Parent;
				}
				catch
				{}
			}
		}

		private void gridView_Resize(object sender, EventArgs e)
		{
			Resize();
		}
		/// <summary>
		/// Keeps an open list box lined up with its cell when the grid changes size.
		/// </summary>
		public void Resize()
		{
			if (editListBox.Visible == true)
			{
				editListBox.Moved();
			}
		}
		/// <summary>
		/// Searches only Regular and RegularPresetNotAllowed folders, which are the ones with grid
		/// rows; returns null when no node has the offset.
		/// </summary>
		public TreeNode GetTreeViewParameterNode(uint parameterOffset)
		{
			foreach (TreeNode folderNode in treeView.Nodes["Device"].Nodes)
			{
				MCUFolder folder = folderNode.Tag as MCUFolder;
				if (folder != null && (folder.Type == MCUListType.Regular
						|| folder.Type == MCUListType.RegularPresetNotAllowed))
				{
					foreach (TreeNode paramNode in folderNode.Nodes)
					{
						MCUParameter param = paramNode.Tag as MCUParameter;
						if (param != null && param.Offset == parameterOffset)
							return paramNode;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Backspace and Escape always pass, Escape also clearing the row's error, while Number
		/// parameters reject any other non-digit key.
		/// </summary>
		private void txtbox_KeyPress(object sender, KeyPressEventArgs e)
		{
			DataGridViewCell cell = gridView.CurrentCell;
			MCUParameter data = ((List<MCUParameter>)cell.DataGridView.DataSource)[cell.RowIndex];
			if (e.KeyChar == (char)Keys.Back)
			{
				e.Handled = false;	// backspace
			}
			else if(e.KeyChar == (char)Keys.Escape)
			{
				e.Handled = false;
				gridView.Rows[cell.RowIndex].ErrorText = null;	// esc
			}
			else if (data.ValueType == MCUParameterType.Number && !Char.IsDigit(e.KeyChar))
			{
				e.Handled = true;	// don't allow non-digits
			}
		}

		/// <summary>
		/// Example values sit at the nearer end of the range: with 0 to 100, step 5 and an entry of
		/// 150, it suggests 95 and 100.
		/// </summary>
		private void parameterErrorMessage(string text, int value, MCUParameter param)
		{
			int value1, value2;
			if(value < param.MinValue)
			{
				value1 = param.MinValue;
				value2 = param.MinValue + param.Step;
			}
			else
			{
				value1 = param.MaxValue - param.Step;
				value2 = param.MaxValue;
			}

			string errorLine = string.Format("{0} is not a legal value for this parameter.\r\nThe legal range is {1} to {2} {3}.\r\nExample values are {4},{5} {3}",
						text, param.MinValue.ToString(), param.MaxValue.ToString(), param.Unit, value1.ToString(), value2.ToString());
			MessageBox.Show(errorLine, "Parameter value out of range", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}
	}
}
