/*
 * Holds a device configuration as a tree that XML serialization saves and loads: MCUConfig keeps
 * device details and a list of folders, and each folder keeps its parameters. A parameter's packed
 * Type word yields its value kind, access levels and step, and its Value setter tracks changes
 * against a baseline that SetState moves or restores. Lookups go from config to folder to
 * parameter by name, and static helpers map a device type string to display names by its first
 * nine characters.
 */
using System;
using System.Collections.Generic;
using Extension.XMLSerialiser;
using System.Xml.Serialization;

namespace UsbHid
{
    [Serializable]
    public class MCUConfig : XMLSerialiser
    {

        /// <summary>
        /// XmlElement on a list writes each folder as a repeated Folder element with no wrapper
        /// element.
        /// </summary>
        [XmlElement(ElementName = "Folder", Type = typeof(MCUFolder))]
        public List<MCUFolder> Folders
        {   
            get { return folderList; }
            // Copies into the existing list instead of replacing it, so references to the list
            // stay valid; null is ignored and leaves the contents as they were.
            set
            {
                if (value == null) return;
                folderList.Clear();
                folderList.AddRange(value);
            }
        }

        List<MCUFolder> folderList = new List<MCUFolder>();
        public MCUDevice Device = new MCUDevice();

        public MCUConfig()
        {
        }

        /// <summary>
        /// Matches on the first nine characters only, so "1001-0007-xx" gives "USB Device Mini
        /// Joystick Mouse"; null yields an empty string, and a shorter or unknown string comes back
        /// unchanged.
        /// </summary>
        public static string LongName(string type)
        {
            if (type == null) return "";
            if (type.Length < 9) return type;
            switch (type.Substring(0, 9))
            {
                case "1001-0007": return "USB Device Mini Joystick Mouse";
                case "1001-0001": return "USB Device Compact Joystick Mouse";
                case "0001-0007": return "Input device Mini Joystick";
               
            }
            return type;
        }

        /// <summary>
        /// Same prefix rules as LongName, with shorter names for the same three types.
        /// </summary>
        public static string ShortName(string type)
        {
            if (type == null) return "";
            if (type.Length < 9) return type;
            switch (type.Substring(0, 9))
            {
                case "1001-0007": return "Mini Joystick Mouse";
                case "1001-0001": return "Compact Joystick Mouse";
                case "0001-0007": return "Mini Joystick";
            }
            return type;
        }

        /// <summary>
        /// List.Find returns the first folder with a matching name, so only that folder is
        /// searched; the result is null when either the folder or the parameter is not found.
        /// </summary>
        public MCUParameter FindParameter(string folder, string name)
        {
            MCUFolder f = Folders.Find(delegate(MCUFolder df) { 
                return folder == df.Name;
            });
            if (f != null) return f.FindParameter(name);
            return null;
        }

        /// <summary>
        /// Always reads the XML format and casts the result, so the file must hold an MCUConfig.
        /// </summary>
        public static MCUConfig Load(string fileName)
        {
            return (MCUConfig)XMLSerialiser.Load(fileName, typeof(MCUConfig), FileTypes.XML);
        }

        public void Save(string fileName)
        {
            this.Save(fileName, typeof(MCUConfig));
        }
   }



    [Serializable]
    public class MCUDevice
    {
        public string Name;
        public string SerialNumber;
        public string SoftwareVersion;
        public string HardwareVersion;
        public string Organization;
        public string Type;
        public DateTime TimeLastUpdate;

        public MCUDevice()
        {

        }
    }


    /// <summary>
    /// This class stores FirstParameterIndex and LastParameterIndex but does not check the
    /// parameter list against that range.
    /// </summary>
    [Serializable]
    public class MCUFolder
    {
        uint folderIndex;
        uint firstParameterIndex;
        uint lastParameterIndex;
        string name = "folder";
        MCUListType type;

        [XmlArray("Parameters")]
        List<MCUParameter> parameters = new List<MCUParameter>();

        public MCUParameter FindParameter(string name)
        {
            return parameters.Find(delegate(MCUParameter dp) { 
                return name == dp.Name;
            });
        }

        public MCUFolder()
        {
            
        }

        /// <summary>
        /// Leaves the parameter list empty; name may be null here, unlike through the Name setter,
        /// which ignores null.
        /// </summary>
        public MCUFolder(string name, uint folderIndex, MCUListType type, uint firstParameterIndex, uint lastParameterIndex)
        {
            this.folderIndex = folderIndex;
            this.firstParameterIndex = firstParameterIndex;
            this.lastParameterIndex = lastParameterIndex;
            this.name = name;
            this.type = type;
        }

        public string Name
        {
            get { return name; }
            set
            {
                if (value == null) return;
                name = value;
            }
        }

        public MCUListType Type
        {
            get { return type; }
            set { type = value; }
        }

        public uint FolderIndex
        {
            get { return folderIndex; }
            set { folderIndex = value; }
        }

        public uint FirstParameterIndex
        {
            get { return firstParameterIndex; }
            set { firstParameterIndex = value; }
        }

        public uint LastParameterIndex
        {
            get { return lastParameterIndex; }
            set { lastParameterIndex = value; }
        }

        /// <summary>
        /// Written as repeated Parameter elements directly under the folder; the setter copies into
        /// the existing list and ignores null, like MCUConfig.Folders.
        /// </summary>
        [XmlElement("Parameter", Type = typeof(MCUParameter))]
        public List<MCUParameter> Parameters
        {
            get { return parameters; }
            set
            {
                if (value == null) return;
                parameters.Clear();
                parameters.AddRange(value);
            }
        }
    }

    [Serializable]
    public class MCUParameter
    {
       /// <summary>
       /// Empty is the state of a new parameter until Value is first set; Stored and Restore are
       /// commands for SetState and are never kept as the state.
       /// </summary>
       public enum State
        { 
            Empty,
            Valid,
            Changed,
            Stored,
            Restore
        }

        int minValue;
        uint type;
        int value;
        int defaultValue;
        uint offset;
        int oldValue;
        string name = "parameter";
        string toolTip;
        State state;
        int maxValue = 65535;
        string[] valueStrings;
        string unit;
        MCUFolder folder;

        public uint Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// Bits 0-2 of Type; for example Type 0x2153 gives 3, Bool. The values 5 to 7 have no named
        /// member.
        /// </summary>
        public MCUParameterType ValueType
        {
            get { return (MCUParameterType)(type & 0x07); }
        }

        public string Unit
        {
            get { return unit;  }
        }

        [XmlIgnore]
        public MCUFolder Folder
        {
            get { return folder; }
            set { folder = value; }
        }

        /// <summary>
        /// Reads folder.Name directly, so Folder must be set first; Folder is XmlIgnore and is not
        /// restored by loading.
        /// </summary>
        public string FolderName
        {
            get { return folder.Name; }
        }
        /// <summary>
        /// Bits 4-5 of Type; for 0x2153, (0x53 &gt;&gt; 4) &amp; 3 = 1, Oem.
        /// </summary>
        public MCUParameterUserLevel ReadAccess
        {
            get { return (MCUParameterUserLevel) ((type >> 4) & 0x03); }
        }

        /// <summary>
        /// Bits 6-7 of Type; for 0x2153, (0x53 &gt;&gt; 6) &amp; 3 = 1, Oem.
        /// </summary>
        public MCUParameterUserLevel WriteAccess
        {
            get { return (MCUParameterUserLevel) ((type >> 6) & 0x03); }
        }

        /// <summary>
        /// Everything from bit 8 up; for 0x2153 the step is 0x21, that is 33. Bit 3 is read by none
        /// of these properties.
        /// </summary>
        public int Step
        {
            get { return (int)(type >> 8); }
        }

        [XmlArray("ValueStrings")]
        public string[] ValueStrings
        {
            get { return valueStrings;  }
            set { valueStrings = value; }
        }

        public string Name
        {
            get { return name;  }
            set 
            {
                if (value == null) return;
                name = value; 
            }
        }

        public uint Offset
        {
            get { return offset; }
            set { offset = value; }
        }

        public int MinValue
        {
            get { return minValue; }
            set { minValue = value;  }
        }

        public int MaxValue
        {
            get { return maxValue; }
            set { maxValue = value; }
        }

        public int Default
        {
            get { return defaultValue; }
            set { defaultValue = value;}
        }

        /// <summary>
        /// The first assignment after Empty also sets the baseline, so it yields Valid; afterwards
        /// a value differing from the baseline gives Changed and a return to it gives Valid: Value
        /// = 5 (Valid), 7 (Changed), 5 (Valid again).
        /// </summary>
        public int Value
        {
            get { return value; }
            set 
            {
                if (state == State.Empty)
                {
                    oldValue = value;
                }
                this.value = value;
                if (oldValue != this.value) 
                    state = State.Changed; 
                else 
                    state = State.Valid;
            }
        }

        /// <summary>
        /// Uses the value as an index into ValueStrings when the list exists and the value is below
        /// its length; otherwise gives the decimal number, so 4 with strings Off and On shows "4".
        /// </summary>
        public string ValueText
        {
            get
            {
                if (ValueStrings != null && Value < ValueStrings.Length)
                {
                    return ValueStrings[Value];
                }
                else
                    return Value.ToString();
            }
        }

        public State GetState()
        {
             return state;
        }

        /// <summary>
        /// Stored makes the current value the new baseline; Restore puts the baseline back
        /// directly, bypassing the Value setter; both leave the state Valid. Any other state passed
        /// in is ignored.
        /// </summary>
        public void SetState(State state)
        {
            switch (state)
            {
                case State.Stored:
                    oldValue = this.value;
                    this.state = MCUParameter.State.Valid;
                    return;
                case State.Restore:
                    this.value = oldValue;
                    this.state = MCUParameter.State.Valid;
                    return;
            }
            return;
        }

        /// <summary>
        /// Parameterless constructor for XmlSerializer; name keeps its default and toolTip stays
        /// null.
        /// </summary>
        public MCUParameter()
        {
            
        }

        /// <summary>
        /// name is split on ';' and must not be null. Only a name with exactly one ';' yields a
        /// tooltip or value list: "Mode;Pick{Off|On}" gives name "Mode", tooltip "Pick" and strings
        /// Off and On, while "Mode;{Off|On}" gives the strings with no tooltip.
        /// </summary>
        public MCUParameter(string name, uint offset, uint type, int defaultValue, int minValue, int maxValue)
        {
            toolTip = "";
            this.type = type;
            this.offset = offset;
            this.minValue = minValue;
            this.maxValue = maxValue;
            this.defaultValue = defaultValue;
            string[] parts = name.Split(';');

            this.name = parts[0];
            if (parts.Length == 2)
            {
                //second part is tooltip or value list
                if (parts[1].StartsWith("{"))
                {
                    this.valueStrings = parts[1].Trim('{', '}').Split('|');
                }
                else
                {
                    parts = parts[1].Split('{');
                    toolTip = parts[0];
                    if (parts.Length > 1) 
                    {
                        this.valueStrings = parts[1].TrimEnd('}').Split('|');
                    }
                }
            }
            // A list is dropped when minValue is nonzero and maxValue exceeds its count: min 1,
            // max 3 with two strings leaves none. Unit parsing is then skipped as well, since it
            // runs only when no list came from the name and the type is not Bool.
            if (valueStrings != null)
            {
                if (this.minValue != 0 && this.maxValue > valueStrings.Length)
                {
                    valueStrings = null;
                }
            }
            else if (ValueType == MCUParameterType.Bool)
            {
                // Bool parameters without their own list show index 0 as No and 1 as Yes.
                this.valueStrings = new string[2] { "No", "Yes" };
            }
            else
            {
                // The unit comes from the name before any ';' when it has exactly one '(': "Speed
                // (mm/s)" gives name "Speed" and unit "mm/s".
                parts = this.name.Split('(');
                if (parts.Length == 2)
                {
                    this.name = parts[0].Trim(); 
                    this.unit = parts[1].Trim(')', ' ');
                }
            }

          
        }
    }
}
