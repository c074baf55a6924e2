/*
 * Drives the main window against the connected device. It covers reading into tree and grid,
 * editing, writing, storing and restarting, saving and loading, and device arrival and removal.
 * Replies reach the form through BeginInvoke, so each step pumps the message loop until its result
 * shows. An exception on the UI thread fails the test instead of being lost.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using UsbConfigurator;
using UsbHid;
using UsbHid.Atmel;
using Xunit;

public class FormTests : IDisposable
{
	/// <summary>
	/// Set by Open; Dispose, which xUnit calls after each test, closes it.
	/// </summary>
	USBIBForm form;

	public void Dispose()
	{
		form.Close();
	}

	/// <summary>
	/// Exception raised on the UI thread while pumping, kept until Pump reads and clears it.
	/// </summary>
	static Exception thrown;

	static FormTests()
	{
		// Subscribed once, in the static constructor, for every test in the class.
		Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) { thrown = e.Exception; };
	}

	/// <summary>Pumps the UI thread until done, failing on an exception that the UI thread met.</summary>
	static void Pump(Func<bool> done)
	{
		// DoEvents runs the queued DataReceived calls; the loop stops when done, after 20 s, or on
		// a UI-thread exception.
		for (DateTime end = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < end && thrown == null; Thread.Sleep(5))
			Application.DoEvents();
		Exception e = thrown;
		thrown = null;
		Assert.Null(e);
		Assert.True(done());
	}

	/// <summary>Runs the action and pumps until the grid is bound again, that is, the device is read.</summary>
	static void Read(USBIBForm form, Action action)
	{
		bool read = false;
		// DataSourceChanged also fires when the grid is cleared, so only a new non-null source
		// counts as a read.
		EventHandler bound = delegate { read |= form.deviceGridView.DataSource != null; };
		form.deviceGridView.DataSourceChanged += bound;
		action();
		Pump(() => read);
		form.deviceGridView.DataSourceChanged -= bound;
	}

	USBIBForm Open()
	{
		form = new USBIBForm();
		// Show runs OnLoad, which reads the first device.
		Read(form, form.Show);
		return form;
	}

	static void Click(USBIBForm form, string button)
	{
		((Button)form.Controls.Find(button, true)[0]).PerformClick();
	}

	static int Row(USBIBForm form, string name)
	{
		// Relies on grid rows following ParameterList order; gives -1 when the name is absent.
		return form.deviceView.ParameterList.FindIndex(p => p.Name == name);
	}

	static MCUParameter Parameter(USBIBForm form, string name)
	{
		return form.deviceView.ParameterList[Row(form, name)];
	}

	static void EditNumber(USBIBForm form, string name, string text)
	{
		DataGridView grid = form.deviceGridView;
		int row = Row(form, name);
		// Mirrors a user edit: pick the cell, start editing through DeviceView, type, and commit.
		grid.CurrentCell = grid.Rows[row].Cells["Value"];
		form.deviceView.EditCell(row, grid.Columns["Value"].Index);
		Assert.True(grid.IsCurrentCellInEditMode);
		grid.EditingControl.Text = text;
		grid.EndEdit();
	}

	static void WriteAndWait(USBIBForm form)
	{
		Click(form, "Write");
		// Done once no parameter is Changed, that is, once every write reply, accepted or
		// rejected, has come back.
		Pump(() => form.deviceView.ParameterList.All(p => p.GetState() != MCUParameter.State.Changed));
	}

	[Fact]
	public void StartReadsTheDeviceIntoTreeAndGrid()
	{
		USBIBForm form = Open();
		Assert.Equal("USB Device Mini Joystick Mouse", form.Text);
		TreeNode device = form.deviceTreeView.Nodes["Device"];
		Assert.Equal(new[] { "Device", "Errors", "Joystick", "Buttons", "Device Information" }, device.Nodes.Cast<TreeNode>().Select(n => n.Text));
		Assert.Equal(Color.Red, device.Nodes["Errors"].ForeColor);
		Assert.Equal(new[] { "Overcurrent: 3" }, device.Nodes["Errors"].Nodes.Cast<TreeNode>().Select(n => n.Text));
		Assert.Equal(Color.Blue, device.Nodes["Joystick"].ForeColor);
		Assert.Equal("Operating hours: 1234", device.Nodes["Device"].Nodes[0].Text);
		// The one error entry on the device gives an error count of one.
		Assert.Contains("Errors: 1", form.statusLabel.Text);

		DataGridView grid = form.deviceGridView;
		Assert.Equal(new[] { "FolderName", "Name", "Value" }, grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Select(c => c.Name));
		// Seven parameters show at the first user level.
		Assert.Equal(new[] { "Speed", "Report rate", "Beep", "Dead zone", "Calibration", "Firmware code", "Button delay" },
			grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Name"].Value));
		Assert.True(grid.Rows[Row(form, "Calibration")].Cells["Value"].ReadOnly);
		Assert.False(grid.Rows[Row(form, "Dead zone")].Cells["Value"].ReadOnly);
		Assert.True(form.writeButton.Enabled);
		Assert.Equal("250 Hz", grid.Rows[Row(form, "Report rate")].Cells["Value"].FormattedValue);

		// A second Read while the first is under way reads the same lists and parameters again.
		int replies = 0;
		// Counted on the UI thread, so the count moves only while Pump runs.
		form.usbHid.OnDataReceived += delegate(object sender, DataPacket msg) { form.BeginInvoke(new Action(() => ++replies)); };
		Click(form, "Read");
		Click(form, "Read");
		// Each read gives 17 replies: the device info plus one per list and per parameter, so two
		// reads give 34.
		Pump(() => replies == 2 * 17);
		device = form.deviceTreeView.Nodes["Device"];
		Assert.Equal(new[] { "Device", "Errors", "Joystick", "Buttons", "Device Information" }, device.Nodes.Cast<TreeNode>().Select(n => n.Text));
		// The second read adds nothing twice: still one error, six Joystick entries and seven
		// parameters.
		Assert.Single(device.Nodes["Errors"].Nodes);
		Assert.Equal(6, device.Nodes["Joystick"].Nodes.Count);
		Assert.Contains("Errors: 1", form.statusLabel.Text);
		Assert.Equal(7, form.deviceView.ParameterList.Count);

		// Browse: a tree node selects its grid row, a grid row its tree node.
		form.deviceTreeView.SelectedNode = device.Nodes["Buttons"].Nodes[0];
		Assert.Equal(Row(form, "Button delay"), grid.CurrentCell.RowIndex);
		grid.CurrentCell = grid.Rows[Row(form, "Beep")].Cells["Value"];
		Assert.Equal("Beep", form.deviceTreeView.SelectedNode.Text);

		// At the Oem level one more parameter, Acceleration, shows and is editable, while
		// Calibration stays read-only.
		Read(form, () => form.userLevelComboBox.SelectedItem = MCUParameterUserLevel.Oem);
		Assert.Equal(8, grid.Rows.Count);
		Assert.False(grid.Rows[Row(form, "Acceleration")].Cells["Value"].ReadOnly);
		Assert.True(grid.Rows[Row(form, "Calibration")].Cells["Value"].ReadOnly);

		// Closing the form must end the private transmit thread.
		Thread transmit = (Thread)typeof(AtmelUsbHid).GetField("sendThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form.usbHid);
		form.Close();
		Assert.True(transmit.Join(5000));
	}

	[Fact]
	public void EditedValuesAreWrittenStoredAndKeptOverARestart()
	{
		USBIBForm form = Open();
		EditNumber(form, "Dead zone", "7");
		Assert.Equal(MCUParameter.State.Changed, Parameter(form, "Dead zone").GetState());
		// Refresh paints the grid, so formatting has applied the state colour before it is
		// checked.
		form.deviceGridView.Refresh();
		Assert.Equal(Color.Yellow, form.deviceGridView.Rows[Row(form, "Dead zone")].Cells["Value"].Style.BackColor);
		EditNumber(form, "Speed", "0");
		// Zero is accepted and shown with the unit.
		Assert.Equal("0 mm/s", form.deviceGridView.Rows[Row(form, "Speed")].Cells["Value"].FormattedValue);

		// A choice is picked in the list shown over the cell.
		form.deviceGridView.CurrentCell = form.deviceGridView.Rows[Row(form, "Report rate")].Cells["Value"];
		form.deviceView.EditCell(Row(form, "Report rate"), form.deviceGridView.Columns["Value"].Index);
		// Choices come from a ListBox named listBox1 placed over the cell, tall enough to show
		// every item.
		ListBox list = (ListBox)form.Controls.Find("listBox1", true)[0];
		Assert.True(list.Visible);
		Assert.True(list.ClientSize.Height >= list.ItemHeight * list.Items.Count);
		list.SelectedIndex = 2;
		// OnMouseClick is called by reflection in place of a real click; index 2 is 500 Hz.
		typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
		Assert.Equal("500 Hz", Parameter(form, "Report rate").ValueText);
		Assert.Equal(MCUParameter.State.Changed, Parameter(form, "Report rate").GetState());
		// A key closes the list without picking.
		form.deviceView.EditCell(Row(form, "Report rate"), form.deviceGridView.Columns["Value"].Index);
		list.SelectedIndex = 0;
		// Escape, character 27, hides the list and leaves both the cell value 2 and the choice as
		// they were.
		typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { new KeyPressEventArgs((char)27) });
		Assert.False(list.Visible);
		Assert.Equal(2, form.deviceGridView.CurrentCell.Value);
		Assert.Equal("500 Hz", Parameter(form, "Report rate").ValueText);

		WriteAndWait(form);
		// Written but not stored, so the restart brings back the old values 2 and 1.
		Read(form, () => Click(form, "Restart"));
		Assert.Equal(2, Parameter(form, "Dead zone").Value);
		Assert.Equal(1, Parameter(form, "Report rate").Value);

		EditNumber(form, "Dead zone", "7");
		WriteAndWait(form);
		// Stored before the restart, so 7 survives it.
		Click(form, "Store");
		Read(form, () => Click(form, "Restart"));
		Assert.Equal(7, Parameter(form, "Dead zone").Value);

		EditNumber(form, "Dead zone", "2");
		WriteAndWait(form);
		Click(form, "Store");
		Read(form, () => Click(form, "Read"));
		Assert.Equal(2, Parameter(form, "Dead zone").Value);
	}

	[Fact]
	public void LoadedValuesShowAsChangedAndOutOfRangeOnesComeBack()
	{
		USBIBForm form = Open();
		string file = Path.GetTempFileName();
		// Saves the current device values, 2 for Dead zone among them.
		form.SaveConfiguration(file);
		// A path under a file cannot be created, so this save fails and shows in the status line.
		form.SaveConfiguration(Path.Combine(file, "missing.xml"));
		Assert.Contains("not saved", form.statusLabel.Text);
		XmlDocument saved = new XmlDocument();
		saved.Load(file);
		// Speed in the file is set beyond the device's range.
		saved.SelectSingleNode("//Parameter[Name='Speed']/Value").InnerText = "999";
		saved.Save(file);

		EditNumber(form, "Dead zone", "9");
		EditNumber(form, "Button delay", "200");
		// The device now holds 9 and 200, both differing from the file.
		WriteAndWait(form);
		Read(form, () => Click(form, "Read"));

		form.LoadConfiguration(file);
		File.Delete(file);
		// Dead zone takes the file's 2 and is marked Changed; Button delay keeps 200 and stays
		// Valid because LoadConfiguration's rules leave it out; Speed takes 999.
		Assert.Equal(2, Parameter(form, "Dead zone").Value);
		Assert.Equal(MCUParameter.State.Changed, Parameter(form, "Dead zone").GetState());
		Assert.Equal(200, Parameter(form, "Button delay").Value);
		Assert.Equal(MCUParameter.State.Valid, Parameter(form, "Button delay").GetState());
		Assert.Equal(999, Parameter(form, "Speed").Value);

		WriteAndWait(form);
		// The device rejects 999, so Speed returns to 50 and the status names the error, while the
		// other writes go through.
		Assert.Equal(50, Parameter(form, "Speed").Value);
		Assert.Contains("HIDGIO_ERROR_OUT_OF_RANGE", form.statusLabel.Text);
		Read(form, () => Click(form, "Read"));
		Assert.Equal(2, Parameter(form, "Dead zone").Value);

		Read(form, () => Click(form, "Restart"));
		// Button delay's 200 was written but never stored, so the restart brings back 100.
		Assert.Equal(100, Parameter(form, "Button delay").Value);
	}

	static void DeviceChange(USBIBForm form, int dbtEvent)
	{
		// Builds a device-interface broadcast for interface MI_01 of the 20C7/0007 device in
		// unmanaged memory. It hands this to the protected WndProc by reflection, as Windows
		// would, then frees the memory.
		DEV_BROADCAST_DEVICEINTERFACE device = new DEV_BROADCAST_DEVICEINTERFACE();
		device.dbcc_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE));
		device.dbcc_devicetype = (int)DBT_DEVTYPE.DEVICEINTERFACE;
		device.dbcc_name = @"\\?\HID#VID_20C7&PID_0007&MI_01#7&2b3c4d5e&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
		IntPtr lParam = Marshal.AllocHGlobal(device.dbcc_size);
		Marshal.StructureToPtr(device, lParam, false);
		object[] args = { Message.Create(form.Handle, 0x0219, (IntPtr)dbtEvent, lParam) };
		typeof(USBIBForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
		Marshal.FreeHGlobal(lParam);
	}

	[Fact]
	public void DevicesComingAndGoingAreFollowed()
	{
		USBIBForm form = Open();
		// Removing the connected device closes it and empties the tree, grid, device list and
		// write buttons.
		DeviceChange(form, (int)DBT_EVENT.DEVICEREMOVECOMPLETE);
		Assert.Equal(AtmelUsbHid.ConnectState.Disconnected, form.usbHid.State);
		Assert.Empty(form.deviceTreeView.Nodes);
		Assert.Null(form.deviceGridView.DataSource);
		Assert.Empty(form.deviceComboBox.Items);
		Assert.False(form.writeButton.Enabled);
		Assert.Contains("removed", form.statusLabel.Text);

		// Its return reopens and selects it, then reads all seven rows again.
		Read(form, () => DeviceChange(form, (int)DBT_EVENT.DEVICEARRIVAL));
		Assert.Equal("TALDAVEX Mini Joystick", ((HidDevice)form.deviceComboBox.SelectedItem).Name);
		Assert.Equal(7, form.deviceGridView.Rows.Count);
	}
}
