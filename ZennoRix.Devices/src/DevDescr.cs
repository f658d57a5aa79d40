/*
 * Turns device identity strings in three layouts into a device type, media type, firmware version,
 * serial and bootloader flag, or builds the same description from values. The string constructor
 * picks one of three parsers by the text's shape. Each parser maps names to a type through
 * ParseType. GetFullDescription writes the comma-separated layout that sppParseString reads, and
 * ToString shortens it. Ordering and equality use only type, media type and serial, with Equals
 * ignoring a serial's top byte when either side's top byte is zero.
 */
using System;

namespace ZennoRix.Devices
{
	/*! \brief Device description. Type, media type, serial number, version, bootloader mode.
	 * 
	 * Device description, device id string
 */
    
	public class DevDescr : System.IComparable
	{
		DevTypes type;
		DevMediaType mediaType;
		/// <summary>
		/// Stays 0 where the serial is not read as hex (FTDI, PLCM4x, PLCM-LPT, or no parentheses);
		/// SerialStr then holds the text.
		/// </summary>
		uint serial;
		string serialStr;
		ZennoRix.Tools.FlashVer version;
		protected bool mBootloader;
		string strDescr;

		///<summary> Device type </summary>
		public DevTypes Type { get { return type; } }
		///<summary> Media type </summary>
		public DevMediaType MediaType { get { return mediaType; } }
		///<summary> numeric serial number if applicable </summary>
		public uint Serial { get { return serial; } }
		///<summary> string serial number </summary>
		public string SerialStr { get { return serialStr; } }
        ///<summary>  numeric version</summary>
        public uint VerInt { get { return version.VerInt; } }
		///<summary> string version </summary>
		public string VerStr { get { return version.VerStr; } }
		///<summary> device has the bootloader mode </summary>
		public virtual bool BLMode { get { return mBootloader; } set { } }
		///<summary> Original description string </summary>
		public string OriginalString { get { return strDescr; } }
		///<summary> Device family by Type </summary>
		public DevFamily Family { get { return TypeToFamily(type); } }
		///<summary> Full description combine parameters </summary>
		public string FullDescription { get { return GetFullDescription(); } }

		/// <summary>
		/// PLX1 has no case here, so it maps to DevFamily.Unknown.
		/// </summary>
		DevFamily TypeToFamily(DevTypes o)
		{
			switch (o)
			{
			case DevTypes.Pendant:
				return DevFamily.Pendant;
			case DevTypes.TH1:
			case DevTypes.THC2:
				return DevFamily.THC;
			case DevTypes.GC1:
				return DevFamily.Gordeo;
			case DevTypes.PLCM4x:
			case DevTypes.PLCMLPT:
			case DevTypes.PLCMLPT2:
			case DevTypes.PLCME1:
			case DevTypes.PLCME1b:
			case DevTypes.PLCME3:
			case DevTypes.PLC230:
			case DevTypes.PLCME4:
				return DevFamily.PLCM;
			case DevTypes.PLD880_G2:
			case DevTypes.PLDS880:
			case DevTypes.PLD545_G4:
			case DevTypes.PLD8220_G3:
			case DevTypes.PLS15220:
				return DevFamily.PLD;
            case DevTypes.PLCS_L:
                return DevFamily.PLCS;
            default:
				return DevFamily.Unknown;
			}
		}

		/// <summary> Copy constructor </summary>
		public DevDescr(DevDescr aSrc)
		{
			type = aSrc.type;
			mediaType = aSrc.mediaType;
			mBootloader = aSrc.mBootloader;
			strDescr = aSrc.strDescr;
			serial = aSrc.serial;
			// Builds a new FlashVer from the numeric version instead of sharing the source's
			// object.
			version = new ZennoRix.Tools.FlashVer(aSrc.version.VerInt);
			serialStr = aSrc.serialStr;
		}

		/// <summary> Constructor with initialization from value </summary>
		public DevDescr(DevTypes a_type, DevMediaType a_media, ZennoRix.Tools.FlashVer a_version, uint a_serial, bool a_bootloader)
		{
			type = a_type;
			mediaType = a_media;
			version = a_version;
			serial = a_serial;
			// Gives eight uppercase hex digits, e.g. 0x1A2B becomes "00001A2B".
			serialStr = a_serial.ToString("X8");
			mBootloader = a_bootloader;
			strDescr = "";
		}

		/// <summary> Constructor with initialization from value </summary>
		public DevDescr(DevTypes a_type, DevMediaType a_media, ZennoRix.Tools.FlashVer a_version, string a_serial, bool a_bootloader)
		{
			type = a_type;
			mediaType = a_media;
			version = a_version;
			serial = 0;
			serialStr = a_serial;
			mBootloader = a_bootloader;
			// Runs last because it reads serialStr, version and both types, which must already be
			// set; the uint constructor leaves the original string empty instead.
			strDescr = GetFullDescription();
		}

		/// <summary> Constructor with initialization from string description </summary>
		public DevDescr(string aIdString)
		{
			try
			{
				// Set first so OriginalString survives a failed parse; the media and version
				// defaults below likewise stay if a parser throws early.
				strDescr = aIdString;
				mediaType = DevMediaType.Unknown;
				version = new ZennoRix.Tools.FlashVer(0u);
				// A "PL320." prefix selects the field layout from GetFullDescription. Any other
				// text with a comma after position 0 is comma-split. Anything else is scanned as
				// free text.
				if (aIdString.StartsWith("PL320."))
					sppParseString(aIdString);
				else if (aIdString.IndexOf(',') > 0)
					dsmParseString(aIdString);
				else
					parseString(aIdString);
			}
			catch
			{
				// Any throw lands here, e.g. a null string, too few fields or non-hex serial text.
				// Only the type is reset; fields set before the throw keep their values.
				type = DevTypes.Unknown;
				return;
			}
		}

		void parseString(string o)
		{
			int i, j;
			type = ParseType(o);
			version = (ZennoRix.Tools.FlashVer)ZennoRix.Tools.FlashVer.Find(o);
			// The bootloader flag is read only from the "-BL" marker in this layout and the next
			// one; the "PL320." layout leaves it false.
			mBootloader = o.IndexOf("-BL") >= 0;
			i = o.IndexOf('(');
			j = o.IndexOf(')');
			if (i < 0 || j < 0)
			{
				serialStr = "00000001";
				serial = 0;
				return;
			}
			// Takes the hex between the first '(' and first ')', e.g. "x (00A1B2C3)" gives serial
			// 0x00A1B2C3. A ')' before '(' makes the length negative and Substring throws, so the
			// constructor sets the type to Unknown.
			serialStr = o.Substring(i + 1, j - i - 1);
			serial = Convert.ToUInt32(serialStr, 16);
		}

		void dsmParseString(string o)
		{
			string[] fields = o.Split(new char[] { ',' });
			mBootloader = fields[0].IndexOf("-BL") >= 0;
			type = ParseType(fields[0]);
			version = (ZennoRix.Tools.FlashVer)ZennoRix.Tools.FlashVer.Find(fields[2]);
			// For PLCM-LPT and PLCM4x the serial is taken from the fourth field and kept as text
			// only. Other types use the second field, parsed as hex.
			serialStr = (type == DevTypes.PLCMLPT || type == DevTypes.PLCM4x) ? fields[3].Trim() : fields[1].Trim();
			serial = (type == DevTypes.PLCMLPT || type == DevTypes.PLCM4x) ? 0 : Convert.ToUInt32(serialStr, 16);
		}

		void sppParseString(string o)
		{
			// Field 0 is the "PL320." prefix, then type, media, version and serial, the order
			// GetFullDescription writes.
			string[] fields = o.Split(new char[] { ',' });
			type = ParseType(fields[1]);
			mediaType = ParseMediaType(fields[2]);
			version = (ZennoRix.Tools.FlashVer)ZennoRix.Tools.FlashVer.Find(fields[3]);
			serialStr = fields[4].Trim();
			serial = mediaType == DevMediaType.FTDI ? 0 : Convert.ToUInt32(serialStr, 16);
		}

		DevMediaType ParseMediaType(string o)
		{
			string tmedia = o.Trim();
			if (tmedia == "Eth")
				return (DevMediaType.Ethernet);
			if (tmedia == "UART")
				return (DevMediaType.UART);
			if (tmedia == "USB")
				return (DevMediaType.USB);
			if (tmedia == "FTDI")
				return (DevMediaType.FTDI);
			return DevMediaType.Unknown;
		}

		/// <summary>
		/// Tests run in order and match substrings, so "PLCM-E1b" must come before "PLCM-E1", which
		/// it contains. Each name GetFullDescription writes parses back to the same type.
		/// </summary>
		DevTypes ParseType(string o)
		{
			if (o.IndexOf("PLCM4x") >= 0)
				return DevTypes.PLCM4x;
			if (o.IndexOf("PLCMLPT2") >= 0)
				return DevTypes.PLCMLPT2;
			if (o.IndexOf("PLCM-LPT") >= 0)
				return DevTypes.PLCMLPT;
			if (o.IndexOf("PLCM-E1b") >= 0)
				return DevTypes.PLCME1b;
			if (o.IndexOf("PLCM-E1") >= 0 || o.IndexOf("PLCM-E1L") >= 0)
				return DevTypes.PLCME1;
			if (o.IndexOf("PLCM-E3") >= 0)
				return DevTypes.PLCME3;
			if (o.IndexOf("PLCM-E4") >= 0)
				return DevTypes.PLCME4;
			if (o.IndexOf("PLC230") >= 0)
				return DevTypes.PLC230;
			if (o.IndexOf("Pendant DISPLAY400") >= 0)
				return DevTypes.Pendant;
			if (o.IndexOf("TouchH") >= 0 || o.IndexOf("TH1") >= 0)
				return DevTypes.TH1;
			if (o.IndexOf("THC2") >= 0)
				return DevTypes.THC2;
			if (o.IndexOf("GC1") >= 0)
				return DevTypes.GC1;
			if (o.IndexOf("PLX1") >= 0)
				return DevTypes.PLX1;
			if (o.IndexOf("PLD880") >= 0)
				return DevTypes.PLD880_G2;
			if (o.IndexOf("PLDS880") >= 0)
				return DevTypes.PLDS880;
			if (o.IndexOf("PLD8220 viperG3") >= 0)
				return DevTypes.PLD8220_G3;
			if (o.IndexOf("PLD545") >= 0)
				return DevTypes.PLD545_G4;
			if (o.IndexOf("PLS1522") >= 0)
				return DevTypes.PLS15220;
			if (o.IndexOf("PLCS") >= 0)
				return DevTypes.PLCS_L;
            return DevTypes.Unknown;
		}

		string GetFullDescription()
		{
			string h = ",";
			string type;
			string ver = version.VerStr;
			string media;
			switch (this.type)
			{
			case DevTypes.PLCM4x:
				type = "PLCM4x";
				break;
			case DevTypes.PLCMLPT:
				type = "PLCM-LPT";
				break;
			case DevTypes.PLCMLPT2:
				type = "PLCMLPT2";
				break;
			case DevTypes.PLCME1:
				type = "PLCM-E1";
				break;
			case DevTypes.PLCME1b:
				type = "PLCM-E1b";
				break;
			case DevTypes.PLCME3:
				type = "PLCM-E3";
				break;
			case DevTypes.PLC230:
				type = "PLC230";
				break;
			case DevTypes.Pendant:
				type = "Pendant DISPLAY400";
				break;
			case DevTypes.TH1:
				type = "TH1";
				break;
			case DevTypes.GC1:
				type = "GC1";
				break;
			case DevTypes.PLCME4:
				type = "PLCM-E4";
				break;
			case DevTypes.PLD880_G2:
				type = "PLD880";
				break;
			case DevTypes.THC2:
				type = "THC2";
				break;
			case DevTypes.PLDS880:
				type = "PLDS880";
				break;
			case DevTypes.PLD545_G4:
				type = "PLD545";
				break;
			case DevTypes.PLX1:
				type = "PLX1";
				break;
			case DevTypes.PLD8220_G3:
				type = "PLD8220 viperG3";
				break;
			case DevTypes.PLCS_L:
				type = "PLCS";
				break;
            case DevTypes.PLS15220:
                type = "PLS1522";
				break;
			default:
				// Unknown types give an empty description.
				return "";
			}
			// Unknown media gives an empty field, which ParseMediaType reads back as Unknown.
			switch (mediaType)
			{
			case DevMediaType.USB:
				media = "USB";
				break;
			case DevMediaType.Ethernet:
				media = "Eth";
				break;
			case DevMediaType.UART:
				media = "UART";
				break;
			case DevMediaType.FTDI:
				media = "FTDI";
				break;
			default:
				media = "";
				break;
			}
			// E.g. PLCM-E3 on Ethernet with serial "00A1B2C3" gives
			// "PL320.,PLCM-E3,Eth,<VerStr>,00A1B2C3".
			return "PL320." + h + type + h + media + h + ver + h + serialStr;
		}

		public override string ToString()
		{
			if (FullDescription == "")
				return "";
			// Drops the "PL320.," head, leaving "type,media,version,serial".
			string t = FullDescription.Substring("PL320.".Length + 1);
			if(BLMode)
				return "PL320" + "." + t;
			return t;
		}

		///<summary> Compare two Devdescr objects</summary>
		int System.IComparable.CompareTo(object obj)
		{
			// Orders by type, then media type, then the full 32-bit serial. Unlike Equals, it
			// applies no mask, so objects Equals treats as equal can still order apart. A null or
			// non-DevDescr argument throws.
			if (type > ((DevDescr)obj).type)
				return 1;
			if (type < ((DevDescr)obj).type)
				return -1;
			if (mediaType > ((DevDescr)obj).mediaType)
				return 1;
			if (mediaType < ((DevDescr)obj).mediaType)
				return -1;
			if (serial > ((DevDescr)obj).serial)
				return 1;
			if (serial < ((DevDescr)obj).serial)
				return -1;
			return 0;
		}
		///<summary>Compares two DevDescr objects</summary>
		public override bool Equals(object obj)
		{
			uint m;
			if (obj == null)
				return false;
			if (!(obj is DevDescr))
				return false;
			// All 32 bits are compared unless either serial's top byte is zero. Then only the low
			// 24 bits count: 0x12A1B2C3 equals 0x00A1B2C3, but not 0x34A1B2C3.
			m = 0xFFFFFFFF;
			if ((((DevDescr)obj).serial & 0xFF000000) == 0 || (serial & 0xFF000000) == 0)
				m = 0xFFFFFF;
			// Version, bootloader flag and serial text play no part. So serials kept only as text
			// (numeric 0) are equal whenever type and media match.
			if (type != ((DevDescr)obj).type)
				return false;
			if (mediaType != ((DevDescr)obj).mediaType)
				return false;
			return ((serial & m) == (((DevDescr)obj).serial & m));
		}
		///<summary>Returns a Hash code for the DevDescr object</summary>
		public override int GetHashCode()
		{
			// Hashes only what Equals compares: type, media type and the serial's low 24 bits,
			// which equal objects always share.
			return ((int)type * 31 + (int)mediaType) * 31 + (int)(serial & 0xFFFFFF);
		}

	}
}
