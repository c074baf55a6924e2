/*
 * Tests the model and protocol pieces without a device. It covers how a parameter name splits into
 * name, unit, choices and tooltip, and how value states follow the first value. It also covers
 * unpacking a packed type, how CheckReply names each fault and how replies are parsed. Last come
 * naming, finding, saving and loading configurations, and the serializer cache.
 */
using System;
using System.IO;
using Extension.XMLSerialiser;
using Extension.XMLSerializer;
using UsbHid;
using UsbHid.Atmel;
using Xunit;

public class ModelTests
{
	[Fact]
	public void ParameterNameCarriesUnitValueListAndTooltip()
	{
		// A trailing part in parentheses becomes the unit.
		MCUParameter speed = new MCUParameter("Speed (mm/s)", 0, 1, 0, 0, 100);
		Assert.Equal("Speed", speed.Name);
		Assert.Equal("mm/s", speed.Unit);

		// Text in braces after ';' becomes the choice list, split at '|'.
		MCUParameter light = new MCUParameter("Light;{Off|On}", 0, 1, 0, 0, 1);
		Assert.Equal("Light", light.Name);
		Assert.Equal(new[] { "Off", "On" }, light.ValueStrings);
		light.Value = 1;
		Assert.Equal("On", light.ValueText);

		// Text between ';' and the braces is not part of the name.
		MCUParameter mode = new MCUParameter("Mode;Speed profile{Slow|Fast}", 0, 1, 0, 0, 1);
		Assert.Equal("Mode", mode.Name);
		Assert.Equal(new[] { "Slow", "Fast" }, mode.ValueStrings);

		MCUParameter zone = new MCUParameter("Dead zone (mm);Movement ignored", 0, 1, 0, 0, 20);
		Assert.Equal("Dead zone", zone.Name);
		Assert.Equal("mm", zone.Unit);

		// Choices are dropped when the minimum is 1 rather than 0, but kept when the maximum
		// exceeds their count.
		Assert.Null(new MCUParameter("Level;{a|b|c}", 0, 1, 0, 1, 5).ValueStrings);
		Assert.NotNull(new MCUParameter("Level;{a|b|c}", 0, 1, 0, 0, 5).ValueStrings);
		// Without braces, this type with range 0 to 1 gets No and Yes.
		Assert.Equal(new[] { "No", "Yes" }, new MCUParameter("Beep", 0, 3, 0, 0, 1).ValueStrings);
	}

	[Fact]
	public void ValueStatesFollowTheFirstValue()
	{
		MCUParameter p = new MCUParameter("P", 0, 1, 0, 0, 100);
		// Empty until the first value, which becomes the base that later values are compared
		// against.
		Assert.Equal(MCUParameter.State.Empty, p.GetState());
		p.Value = 5;
		Assert.Equal(MCUParameter.State.Valid, p.GetState());
		p.Value = 7;
		Assert.Equal(MCUParameter.State.Changed, p.GetState());
		p.Value = 5;
		Assert.Equal(MCUParameter.State.Valid, p.GetState());

		p.Value = 7;
		// Stored makes the current value the new base; Restore goes back to that base, here 7.
		p.SetState(MCUParameter.State.Stored);
		Assert.Equal(MCUParameter.State.Valid, p.GetState());
		p.Value = 9;
		Assert.Equal(MCUParameter.State.Changed, p.GetState());
		p.SetState(MCUParameter.State.Restore);
		Assert.Equal(7, p.Value);
		Assert.Equal(MCUParameter.State.Valid, p.GetState());
	}

	[Fact]
	public void TypePacksValueTypeAccessLevelsAndStep()
	{
		// Checks the value type, access levels and step taken from two packed type words; setting
		// Type unpacks again.
		MCUParameter p = new MCUParameter("P", 0, 0x0153, 0, 0, 1);
		Assert.Equal(MCUParameterType.Bool, p.ValueType);
		Assert.Equal(MCUParameterUserLevel.Oem, p.ReadAccess);
		Assert.Equal(MCUParameterUserLevel.Oem, p.WriteAccess);
		Assert.Equal(1, p.Step);

		p.Type = 0x05E4;
		Assert.Equal(MCUParameterType.FlashCode, p.ValueType);
		Assert.Equal(MCUParameterUserLevel.Engineer, p.ReadAccess);
		Assert.Equal(MCUParameterUserLevel.Protected, p.WriteAccess);
		Assert.Equal(5, p.Step);
	}

	/// <summary>
	/// Pairs a request with a given reply, or none, and checks it.
	/// </summary>
	static CommunicationError Check(byte[] dataOut, byte[] dataIn, int timeout = 0)
	{
		DataPacket packet = new DataPacket(dataOut, timeout);
		packet.dataIn = dataIn;
		return packet.CheckReply();
	}

	[Fact]
	public void CheckReplyNamesEachFault()
	{
		byte[] read = { 0x21, 4 };
		Assert.Equal(CommunicationError.NoError, Check(read, new byte[] { 0x21, 4, 2, 50, 0 }));
		// A packet with no request behind it counts as unexpected.
		Assert.Equal(CommunicationError.ReceivedDataUnexpected, new DataPacket().CheckReply());
		Assert.Equal(CommunicationError.ReadTimeout, Check(read, null, -1));
		// A reply is command, offset and a length byte, then data. Two bytes are too short, a
		// different command or offset is wrong, and a length of 3 over two data bytes is a bad
		// size.
		Assert.Equal(CommunicationError.BadHeaderSize, Check(read, new byte[] { 0x21, 4 }));
		Assert.Equal(CommunicationError.WrongReplyCommand, Check(read, new byte[] { 0x20, 4, 0 }));
		Assert.Equal(CommunicationError.WrongReplyOffset, Check(read, new byte[] { 0x21, 5, 0 }));
		Assert.Equal(CommunicationError.ReplyWithErrorSet, Check(read, new byte[] { 0x21, 4, 0x83 }));
		Assert.Equal(CommunicationError.BadDataSize, Check(read, new byte[] { 0x21, 4, 3, 50, 0 }));
	}

	static Response Reply(byte command, byte offset, params object[] payload)
	{
		// Builds a reply as command, offset, payload length, then payload. BinaryWriter writes
		// numbers little-endian, and strings go in as raw ASCII with no length prefix.
		MemoryStream data = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(data);
		foreach (object item in payload)
		{
			if (item is string) writer.Write(System.Text.Encoding.ASCII.GetBytes((string)item));
			else if (item is byte) writer.Write((byte)item);
			else if (item is ushort) writer.Write((ushort)item);
			else writer.Write((uint)item);
		}
		byte[] body = data.ToArray();
		byte[] msg = new byte[3 + body.Length];
		msg[0] = command;
		msg[1] = offset;
		msg[2] = (byte)body.Length;
		body.CopyTo(msg, 3);
		return new Response(msg);
	}

	[Fact]
	public void ResponsesReadTheProtocolsReplies()
	{
		// Device info payload: serial, two 16-bit ids, hardware and software versions, list and
		// parameter counts, then "platform;application".
		DeviceResponse device = new DeviceResponse(Reply(0x00, 0, 123456u, (ushort)0x0007, (ushort)0x1001,
			(ushort)0x0100, (ushort)0x0102, (byte)4, (byte)12, "AT90USB;Mini Joystick"));
		Assert.Equal(UsbHidCommand.GetDeviceInfo, device.Command);
		Assert.Equal(123456u, device.SerialNumber);
		// The ids written as 0x0007 then 0x1001 come out as "1001-0007".
		Assert.Equal("1001-0007", device.Device);
		Assert.Equal("0100", device.HardwareVersion);
		Assert.Equal("0102", device.SoftwareVersion);
		Assert.Equal(4, device.ListCount);
		Assert.Equal(12, device.ParameterCount);
		Assert.Equal("AT90USB", device.PlatformName);
		Assert.Equal("Mini Joystick", device.ApplicationName);

		// A trailing NUL in the name is dropped.
		ListInfoResponse list = new ListInfoResponse(Reply(0x10, 2, (byte)3, (byte)2, (byte)4, (byte)5, "Buttons\0"));
		Assert.Equal(MCUListType.RegularPresetNotAllowed, list.Type);
		Assert.Equal(2u, list.Offset);
		Assert.Equal(2u, list.ParameterCount);
		Assert.Equal(4u, list.FirstParameterIndex);
		Assert.Equal(5u, list.LastParameterIndex);
		Assert.Equal("Buttons", list.Name);

		ParameterInfoResponse param = new ParameterInfoResponse(Reply(0x20, 4, (ushort)50, (ushort)40, (ushort)0, (ushort)100, (ushort)0x0501, "Speed (mm/s)"));
		Assert.Equal(50u, param.Value);
		Assert.Equal(40u, param.DefaultValue);
		Assert.Equal(100u, param.MaxValue);
		Assert.Equal(0x0501u, param.Type);
		Assert.Equal("Speed (mm/s)", param.Name);

		Response error = new Response(new byte[] { 0x22, 4, 0x83 });
		Assert.Equal(UsbHidError.HIDGIO_ERROR_OUT_OF_RANGE, error.Error);
		// An error reply carries no data.
		Assert.Equal(0, error.Length);
	}

	static MCUConfig Config()
	{
		MCUConfig config = new MCUConfig();
		config.Device.Name = "1001-0007";
		MCUFolder folder = new MCUFolder("Joystick", 2, MCUListType.Regular, 4, 5);
		MCUParameter speed = new MCUParameter("Speed (mm/s)", 4, 0x0501, 50, 0, 100);
		// A value of 60 set after construction, so the round trip shows which value Save keeps.
		speed.Value = 60;
		folder.Parameters.Add(speed);
		config.Folders.Add(folder);
		return config;
	}

	[Fact]
	public void ConfigNamesAndFindsParameters()
	{
		// A third id group such as -01 is ignored, null gives an empty name, and unknown ids come
		// back unchanged.
		Assert.Equal("USB Device Mini Joystick Mouse", MCUConfig.LongName("1001-0007-01"));
		Assert.Equal("Compact Joystick Mouse", MCUConfig.ShortName("1001-0001"));
		Assert.Equal("", MCUConfig.LongName(null));
		Assert.Equal("1001", MCUConfig.ShortName("1001"));
		Assert.Equal("9999-0007", MCUConfig.LongName("9999-0007"));

		MCUConfig config = Config();
		Assert.Equal(4u, config.FindParameter("Joystick", "Speed").Offset);
		// Matching is case-sensitive and needs the right folder.
		Assert.Null(config.FindParameter("Joystick", "speed"));
		Assert.Null(config.FindParameter("Buttons", "Speed"));
	}

	[Fact]
	public void ConfigSavesAndLoads()
	{
		string file = Path.GetTempFileName();
		try
		{
			Config().Save(file);
			MCUConfig loaded = MCUConfig.Load(file);
			Assert.Equal("1001-0007", loaded.Device.Name);
			MCUParameter speed = loaded.FindParameter("Joystick", "Speed");
			Assert.Equal(60, speed.Value);
			Assert.Equal(0x0501u, speed.Type);
			Assert.Equal(MCUListType.Regular, loaded.Folders[0].Type);

			File.WriteAllText(file, "<Other />");
			// A file with another root element loads as null.
			Assert.Null(MCUConfig.Load(file));
		}
		finally
		{
			File.Delete(file);
		}
		// Once the file is gone, loading it throws exactly Exception.
		Assert.Throws<Exception>(() => XMLSerialiser.Load(file, typeof(MCUConfig), FileTypes.XML));
	}

	[Fact]
	public void SerializerCacheKeepsOnePerTypeAndNamespace()
	{
		// No namespace and the empty namespace share one serializer; another namespace gets its
		// own, reused on later calls; a null type throws.
		Assert.Same(XmlSerializerCache.GetXmlSerializer(typeof(MCUConfig)), XmlSerializerCache.GetXmlSerializer(typeof(MCUConfig), ""));
		Assert.NotSame(XmlSerializerCache.GetXmlSerializer(typeof(MCUConfig)), XmlSerializerCache.GetXmlSerializer(typeof(MCUConfig), "urn:a"));
		Assert.Same(XmlSerializerCache.GetXmlSerializer(typeof(MCUConfig), "urn:a"), XmlSerializerCache.GetXmlSerializer(typeof(MCUConfig), "urn:a"));
		Assert.Throws<ArgumentNullException>(() => XmlSerializerCache.GetXmlSerializer(null));
	}
}
