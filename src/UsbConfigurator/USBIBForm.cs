/*
 * Builds the main window and drives the device session from it. OnLoad does four things: it
 * creates the DeviceView that fills the tree and grid, hooks the connection's reply event,
 * registers for device notifications and reads the first listed device. A read is a chain.
 * ReadDevice opens the device and asks for its info. DataReceived, run on the UI thread through
 * BeginInvoke, answers that reply by asking for every list and then every parameter, and hands
 * each later reply to DeviceView. Write, Store, Save and Load act on the configuration that a read
 * built, and WndProc follows devices arriving and leaving through DeviceChanged.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using UsbHid;
using UsbHid.Atmel;

namespace UsbConfigurator
{
	/// <summary>
	/// Main window: the device list, the user level and the buttons above the device tree and the
	/// parameter grid of DeviceView, and a status line below. Replies from the device are handed
	/// from the transmit thread to the UI thread and dispatched by command.
	/// </summary>
	public class USBIBForm : Form
	{
		/// <summary>
		/// Windows message sent on device changes; WndProc acts only on its arrival and removal
		/// events.
		/// </summary>
		private const int WM_DEVICECHANGE = 0x0219;

		internal TreeView deviceTreeView = new TreeView();
		internal DataGridView deviceGridView = new DataGridView();
		internal ComboBox deviceComboBox = new ComboBox();
		internal ComboBox userLevelComboBox = new ComboBox();
		internal Button writeButton, storeButton, saveButton, loadButton;
		internal ToolStripStatusLabel statusLabel = new ToolStripStatusLabel();
		/// <summary>
		/// The single connection used for every request; its replies arrive on another thread
		/// through OnDataReceived.
		/// </summary>
		internal AtmelUsbHid usbHid = new AtmelUsbHid();
		internal DeviceView deviceView;
		internal HidDeviceList deviceList;
		/// <summary>
		/// Device that ReadDevice last opened; DeviceChanged compares removals against it, and it
		/// is null after that device leaves.
		/// </summary>
		private HidDevice connectedDevice;
		/// <summary>
		/// Last fault text, shown at the end of the status line; ReadDevice clears it.
		/// </summary>
		private string lastError = "";

		public USBIBForm()
		{
			deviceTreeView.Name = "deviceTreeView";
			deviceTreeView.Dock = DockStyle.Left;
			deviceTreeView.Width = 280;
			// Each selected node goes to DeviceView, which moves the grid's current cell to that
			// parameter's row.
			deviceTreeView.AfterSelect += delegate(object sender, TreeViewEventArgs e) { deviceView.TreeViewSelect(e.Node); };

			deviceGridView.Name = "deviceGridView";
			deviceGridView.Dock = DockStyle.Fill;
			// Cells enter editing only from code, here DeviceView.EditCell, so a click alone does
			// not start an edit.
			deviceGridView.EditMode = DataGridViewEditMode.EditProgrammatically;
			deviceGridView.AllowUserToAddRows = false;
			deviceGridView.AllowUserToDeleteRows = false;
			// The grid's columns are the three that DeviceView shows.
			deviceGridView.AutoGenerateColumns = false;
			foreach (string property in new string[] { "FolderName", "Name", "Value" })
			{
				DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
				// Name and data property are the same, so cells can be looked up by property name,
				// as in Cells["Value"].
				column.Name = column.DataPropertyName = property;
				deviceGridView.Columns.Add(column);
			}

			deviceComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			deviceComboBox.DisplayMember = "Name";
			deviceComboBox.Width = 200;
			userLevelComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			// One entry per user level, in enum order.
			foreach (MCUParameterUserLevel level in Enum.GetValues(typeof(MCUParameterUserLevel)))
				userLevelComboBox.Items.Add(level);
			// Set before the handler below is attached, so this first choice neither touches
			// deviceView, still null here, nor starts a read.
			userLevelComboBox.SelectedIndex = 0;
			// AddParameter decides what shows as it adds, so a new level reads the device again.
			userLevelComboBox.SelectedIndexChanged += delegate
			{
				deviceView.UserLevel = (MCUParameterUserLevel)userLevelComboBox.SelectedItem;
				ReadDevice();
			};

			FlowLayoutPanel toolPanel = new FlowLayoutPanel();
			toolPanel.Dock = DockStyle.Top;
			toolPanel.AutoSize = true;
			toolPanel.Controls.Add(deviceComboBox);
			toolPanel.Controls.Add(userLevelComboBox);
			AddButton(toolPanel, "Read", delegate { ReadDevice(); });
			writeButton = AddButton(toolPanel, "Write", delegate { WriteParameters(); });
			storeButton = AddButton(toolPanel, "Store", delegate { StoreLists(); });
			AddButton(toolPanel, "Restart", delegate { usbHid.ResetDevice(); ReadDevice(); });
			saveButton = AddButton(toolPanel, "Save", delegate { SaveClick(); });
			loadButton = AddButton(toolPanel, "Load", delegate { LoadClick(); });
			// These four stay off until EnableWriteButtons(true) is called; DeviceChanged turns
			// them off again when the connected device leaves.
			EnableWriteButtons(false);

			StatusStrip statusStrip = new StatusStrip();
			statusStrip.Items.Add(statusLabel);

			// Docking takes the last-added control first, so the status strip and tool panel claim
			// their edges, the tree the left side, and the grid fills what is left.
			Controls.Add(deviceGridView);
			Controls.Add(deviceTreeView);
			Controls.Add(toolPanel);
			Controls.Add(statusStrip);
			Text = "USB Configurator";
			Size = new Size(900, 600);
		}

		private Button AddButton(Control parent, string text, EventHandler click)
		{
			Button button = new Button();
			// Name equals the caption, so a button can be found by it with Controls.Find.
			button.Text = button.Name = text;
			button.Click += click;
			parent.Controls.Add(button);
			return button;
		}

		/// <summary>
		/// Order matters: the handlers wired below use deviceView, the reply handler is hooked
		/// before any request goes out, and registering needs the window handle, which exists by
		/// now.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			deviceView = new DeviceView(this);
			// DeviceView formats through the cell's own style, which Mono applies only at the next paint.
			deviceGridView.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs args)
			{
				args.CellStyle.ApplyStyle(deviceGridView.Rows[args.RowIndex].Cells[args.ColumnIndex].Style);
			};
			usbHid.OnDataReceived += delegate(object sender, DataPacket msg)
			{
				// BeginInvoke queues each packet from the transmit thread onto the UI thread
				// without blocking the sender; the UI thread then handles replies one at a time.
				BeginInvoke(new DataHandler(DataReceived), sender, msg);
			};
			usbHid.HidRegisterDeviceNotification(Handle);
			deviceList = new HidDeviceList();
			ShowDevices(null);
			ReadDevice();
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			usbHid.HidUnregisterDeviceNotification(Handle);
			usbHid.CloseDevice();
			base.OnFormClosing(e);
		}

		/// <summary>
		/// Save and Load work on the configuration read, so they follow Write and Store.
		/// </summary>
		public void EnableWriteButtons(bool enable)
		{
			writeButton.Enabled = storeButton.Enabled = saveButton.Enabled = loadButton.Enabled = enable;
		}

		/// <summary>
		/// Rebuilds the list and selects the given device. IndexOf gives -1 when that device is
		/// null or no longer listed, and Math.Max turns this into the first entry. With no devices
		/// the index is left unset.
		/// </summary>
		private void ShowDevices(HidDevice selected)
		{
			deviceComboBox.Items.Clear();
			deviceComboBox.Items.AddRange(deviceList.ToArray());
			if (deviceList.Count > 0)
				deviceComboBox.SelectedIndex = Math.Max(0, deviceList.IndexOf(selected));
		}

		private void UpdateStatus()
		{
			// Connection state, DeviceView's error count and the last fault, in that order.
			statusLabel.Text = string.Format("{0}   Errors: {1}   {2}", usbHid.State, deviceView.ErrorCount, lastError);
		}

		/// <summary>
		/// Opens the selected device and asks for its info; the rest of a read follows from that
		/// reply in DataReceived. With nothing selected or the device not found, connectedDevice
		/// keeps its old value and only the status changes.
		/// </summary>
		private void ReadDevice()
		{
			HidDevice device = deviceComboBox.SelectedItem as HidDevice;
			lastError = "";
			if (device != null && usbHid.FindHidDevice(device.Vid, device.Pid))
			{
				connectedDevice = device;
				usbHid.GetDeviceInfo();
			}
			UpdateStatus();
		}

		private void DataReceived(object sender, DataPacket msg)
		{
			CommunicationError error = msg.CheckReply();
			// Unsolicited reports and a restart, which waits for no reply, need no answer.
			if (error == CommunicationError.ReceivedDataUnexpected || (error == CommunicationError.NoError && msg.dataIn == null))
				return;
			// Any other fault, such as a timeout or a malformed reply, is only shown and the
			// packet is dropped.
			if (error != CommunicationError.NoError && error != CommunicationError.ReplyWithErrorSet)
			{
				lastError = error.ToString();
				UpdateStatus();
				return;
			}

			Response response = new Response(msg.dataIn);
			// A reply with its error flag set is still parsed, so its command, offset and error
			// can be reported.
			if (error == CommunicationError.ReplyWithErrorSet)
			{
				lastError = string.Format("{0} {1}: {2}", response.Command, response.Offset, response.Error);
				// A rejected write puts the parameter back to its last accepted value; FormTests
				// shows Speed set to 999 returning to 50.
				if (response.Command == UsbHidCommand.WriteParameter)
					SetParameterState(response.Offset, MCUParameter.State.Restore);
			}
			else
			{
				switch (response.Command)
				{
					case UsbHidCommand.GetDeviceInfo:
						// One read yields 1 + ListCount + ParameterCount replies; DeviceView gets
						// the device before any list or parameter.
						DeviceResponse device = new DeviceResponse(response);
						deviceView.AddDevice(device);
						Text = MCUConfig.LongName(device.Device);
						// Lists first, since AddParameter hangs each parameter under its folder.
						for (uint i = 0; i < device.ListCount; ++i)
							usbHid.GetListInfo(i);
						for (uint i = 0; i < device.ParameterCount; ++i)
							usbHid.GetParameterInfo(i);
						break;
					case UsbHidCommand.GetListInfo:
						deviceView.AddList(new ListInfoResponse(response));
						break;
					case UsbHidCommand.GetParameterInfo:
						deviceView.AddParameter(new ParameterInfoResponse(response));
						break;
					case UsbHidCommand.WriteParameter:
						// An accepted write makes the written value the parameter's new base, so
						// it shows as valid, no longer changed.
						SetParameterState(response.Offset, MCUParameter.State.Stored);
						break;
				}
			}
			UpdateStatus();
		}

		/// <summary>
		/// Finds the parameter by device offset; with no match only the redraw happens, which is
		/// what shows a new state colour.
		/// </summary>
		private void SetParameterState(uint offset, MCUParameter.State state)
		{
			MCUParameter param = deviceView.ParameterList.Find(delegate(MCUParameter p) { return p.Offset == offset; });
			if (param != null)
				param.SetState(state);
			deviceGridView.Invalidate();
		}

		/// <summary>
		/// One write per Changed parameter; each stays Changed until its reply comes back through
		/// DataReceived. FormTests shows the device keeps written values over a restart only after
		/// Store.
		/// </summary>
		private void WriteParameters()
		{
			foreach (MCUParameter param in deviceView.ParameterList)
				if (param.GetState() == MCUParameter.State.Changed)
					usbHid.WriteParameter(param.Offset, (uint)param.Value);
		}

		/// <summary>
		/// Asks the device to store each Regular or RegularPresetNotAllowed list by its index;
		/// other list types are skipped.
		/// </summary>
		private void StoreLists()
		{
			foreach (MCUFolder folder in deviceView.Configuration.Folders)
				if (folder.Type == MCUListType.Regular || folder.Type == MCUListType.RegularPresetNotAllowed)
					usbHid.StoreList(folder.FolderIndex);
		}

		private void SaveClick()
		{
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.Filter = "Configuration (*.xml)|*.xml";
			dialog.FileName = MCUConfig.ShortName(deviceView.Configuration.Device.Name) + ".xml";
			if (dialog.ShowDialog(this) == DialogResult.OK)
				SaveConfiguration(dialog.FileName);
		}

		private void LoadClick()
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = "Configuration (*.xml)|*.xml";
			if (dialog.ShowDialog(this) == DialogResult.OK)
				LoadConfiguration(dialog.FileName);
		}

		internal void SaveConfiguration(string fileName)
		{
			// Stamped before saving, so the time is set even when the save then fails.
			deviceView.Configuration.Device.TimeLastUpdate = DateTime.Now;
			try
			{
				deviceView.Configuration.Save(fileName);
			}
			catch (Exception e)
			{
				// A failed save, for example to a path under an existing file, is only reported in
				// the status line.
				lastError = fileName + " not saved: " + e.Message;
				UpdateStatus();
			}
		}

		/// <summary>
		/// Values go only into Regular lists, and only where the grid lets the user edit; they
		/// then show as changed, and Write sends them.
		/// </summary>
		internal void LoadConfiguration(string fileName)
		{
			// Load gives null for a file whose root is not a configuration, as ModelTests shows.
			MCUConfig loaded = MCUConfig.Load(fileName);
			if (loaded == null)
			{
				lastError = fileName + " holds no configuration";
				UpdateStatus();
				return;
			}
			foreach (MCUFolder folder in loaded.Folders)
			{
				foreach (MCUParameter saved in folder.Parameters)
				{
					// Matching is by folder name and parameter name, case-sensitively. Setting
					// Value marks a parameter Changed when the value differs from the one read.
					MCUParameter param = deviceView.Configuration.FindParameter(folder.Name, saved.Name);
					if (param != null && param.Folder.Type == MCUListType.Regular
							&& param.WriteAccess <= deviceView.UserLevel && param.ValueType != MCUParameterType.FlashCode)
						param.Value = saved.Value;
				}
			}
			// Repaint so loaded values and their colours show.
			deviceGridView.Invalidate();
		}

		protected override void WndProc(ref Message m)
		{
			// Other device-change events, like every other message, go only to the base handler
			// below.
			if (m.Msg == WM_DEVICECHANGE && (m.WParam.ToInt32() == (int)DBT_EVENT.DEVICEARRIVAL
					|| m.WParam.ToInt32() == (int)DBT_EVENT.DEVICEREMOVECOMPLETE))
			{
				// The common header is read first; only a device-interface broadcast carries the
				// name parsed below.
				DEV_BROADCAST_HDR hdr = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_HDR));
				if (hdr.dbch_devicetype == (int)DBT_DEVTYPE.DEVICEINTERFACE)
				{
					DEV_BROADCAST_DEVICEINTERFACE di = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));
					// As in HidDeviceList.Load, interface 01 stands for the device.
					Match match = Regex.Match(di.dbcc_name, @"VID_(?<vid>[0-9a-fA-F]+)&PID_(?<pid>[0-9a-fA-F]+)&MI_01", RegexOptions.IgnoreCase);
					if (match.Success)
						DeviceChanged(m.WParam.ToInt32() == (int)DBT_EVENT.DEVICEARRIVAL,
							UInt32.Parse(match.Groups["vid"].Value, System.Globalization.NumberStyles.HexNumber),
							UInt32.Parse(match.Groups["pid"].Value, System.Globalization.NumberStyles.HexNumber));
				}
			}
			base.WndProc(ref m);
		}

		private void DeviceChanged(bool arrived, uint vid, uint pid)
		{
			// The name is left empty; as DeviceTests shows, list lookups and Equals match on
			// vendor and product ids.
			HidDevice device = new HidDevice("", vid, pid);
			if (arrived)
			{
				// Add can refuse another vendor's device, hence the Contains check before reading.
				deviceList.Add(vid, pid);
				// An arriving device is opened and read only while nothing is connected.
				if (usbHid.State == AtmelUsbHid.ConnectState.Disconnected && deviceList.Contains(device))
				{
					ShowDevices(device);
					ReadDevice();
					return;
				}
			}
			else
			{
				deviceList.Remove(vid, pid);
				// Only removal of the connected device closes the session and clears the tree, the
				// grid and the write buttons.
				if (connectedDevice != null && connectedDevice.Equals(device))
				{
					usbHid.CloseDevice();
					deviceView.Reset();
					EnableWriteButtons(false);
					connectedDevice = null;
					lastError = "Device removed";
				}
			}
			// Otherwise the list is rebuilt with the connected device, if any, still selected.
			ShowDevices(connectedDevice);
			UpdateStatus();
		}
	}
}
