/*
 * Builds vendor configuration commands for an RFID reader module, sends them over the reader's
 * byte stream and decodes the replies. Each setter or getter puts a get/set byte and its
 * parameters into a sub-frame (Build_ToSubOp_Cmds), wraps that in an outer CRC frame
 * (Build_ToOp_Cmds), and passes it to SendandRev__. SendandRev__ logs the frame, writes it and
 * reads the reply through getResp2, which checks the header, the opcode, the CRC and the status.
 * The caller then hands the reply to DataCmdReturn, checks its status and, for getters, decodes
 * its Data with GetValue. The isex10 flag is set once in the constructor and selects how antenna
 * numbers are written and how power tables are parsed.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using LanmeBex;
using Gen2 = LanmeBex.Gen2;

namespace ModuleLibrary{
	/// <summary>
	/// Holds one reader's stream and module type; all traffic goes through the single shared
	/// stream, so calls are meant to run one at a time.
	/// </summary>
	internal class ModuleSaveParams : IDisposable{
		#region 标识符
		/// <summary>
		/// Taken from the reader at construction; every command is written to it and every reply is
		/// read from it.
		/// </summary>
		internal ByteStream bs;
		LanmeBex.Reader.Module_Type module;
		LanmeBex.ReaderType logictype;
		LanmeBex.M5eReader mreader;
		private const byte HeaderCode = 0xFF;  //帧头
		private const byte Subendcode = 0xBB;  //子帧尾
		/// <summary>
		/// Cmd_A and the low byte of Cmd_B (0x40) open every sub-frame; the high byte of Cmd_B is
		/// never sent.
		/// </summary>
		private const byte Cmd_A = 0xAA;//与厂家协议约定的命令首字节
		private const UInt16 Cmd_B = 0xAA40;//与厂家协议约定的命令次字节
		//子功能码
		private const byte Subcmd_get = 0x00;//获取
		private const byte Subcmd_set = 0x01;//设定
		/// <summary>
		/// Four-byte marker written big-endian by Set_AutoApp for true; Get_AutoApp reports true
		/// only when the reply holds exactly this value.
		/// </summary>
		private const uint defval = 0xA5A55A5A;
		/// <summary>
		/// Chosen by module type in the constructor; it switches GetValue between length-based and
		/// range-based ANTNPOWER parsing, and stops Set_Ant_Power_Time from swapping antennas 2 and
		/// 3.
		/// </summary>
		private bool isex10 = false;

#region 不同配置命令的参数
		/// <summary>
		/// Sub-function codes, sent as the third byte of the sub-frame and read back from index 12
		/// of the reply data by GetValue.
		/// </summary>
		public enum SubCmdCodeE
		{
			RUNTOAPP = 0x04,
			BAUDRATE = 0x06,
            ANTNPOWER = 0x91,
			TGAPROTOCOL = 0x93,
			FRENQENCY = 0x95,
			REGION = 0x97,
			READERCONFIG = 0x9A,
			PROTOCOL=0x9B,
			RESET = 0xAA,
			READYUPDATE = 0xAB,
            UPLOAD=0xB0,
            chipId=0x5C,
		};
		/// <summary>
		/// Parameter selectors sent after the 0x01 byte in READERCONFIG get and set payloads.
		/// </summary>
		public enum Param_ReaderConf
		{
			Antenna_Identifier = 0x00,
			Transmit_Mode = 0x01,
			Maximum_EPC_Length = 0x02,
			GPIO_Antenna_Switch = 0x03,
			Check_Antenna_Connection = 0x04,
			Record_highest_RSSI = 0x06,
			TagData_Identifier = 0x08
		};
		/// <summary>
		/// Parameter selectors sent after the 0x05 byte in PROTOCOL payloads; GetValue reads the
		/// selector back at the byte after that 0x05.
		/// </summary>
		public enum Param_Protocol
		{
			Gen2_Session = 0,
			Gen2_Target = 1,
			Gen2_M = 2,
			Gen2_Q = 18,
		}
#endregion
		#endregion
		/// <summary>
		/// Keeps the reader for logging and takes its byte stream for all I/O.
		/// </summary>
		public ModuleSaveParams(LanmeBex.M5eReader reader, LanmeBex.Reader.Module_Type rmt, LanmeBex.ReaderType rt)
		{
			mreader = reader;
			bs = reader.Getbytestream__();
			module= rmt;
			logictype = rt;
			// Sets isex10 for the listed module types only; every other type keeps the default
			// false.
			if (module == Reader.Module_Type.MODOULE_SIM7100 ||
                       module == Reader.Module_Type.MODOULE_SIM7200 ||
                       module == Reader.Module_Type.MODOULE_SIM7300 ||
                       module == Reader.Module_Type.MODOULE_SIM7400 ||
                       module == Reader.Module_Type.MODOULE_SIM7500 ||
                       module == Reader.Module_Type.MODOULE_SIM7600 ||
                       module == Reader.Module_Type.MODOULE_SIM3100 ||
                       module == Reader.Module_Type.MODOULE_SIM3110 ||
                       module == Reader.Module_Type.MODOULE_SIM3200 ||
                       module == Reader.Module_Type.MODOULE_SIM3300 ||
                       module == Reader.Module_Type.MODOULE_SIM3400 ||
                       module == Reader.Module_Type.MODOULE_SIM3500 ||
                       module == Reader.Module_Type.MODOULE_SIM3600 ||
                       module == Reader.Module_Type.MODOULE_SIM5100 ||
                       module == Reader.Module_Type.MODOULE_SIM5200 ||
                       module == Reader.Module_Type.MODOULE_SIM5300 ||
                       module == Reader.Module_Type.MODOULE_SIM5400 ||
                       module == Reader.Module_Type.MODOULE_SIM5500 || module == Reader.Module_Type.MODOULE_SIM5600)
            { isex10 = true; }
		}
		public bool issupport(LanmeBex.Reader.Module_Type mt)
		{
			return true;
		}

		#region 工具函数
		private byte[] getMTbytes() { byte[] arr = { 0x4D, 0x6F, 0x64, 0x75, 0x6C, 0x65, 0x74, 0x65, 0x63, 0x68 };return arr; }
		/// <summary>
		/// Checksum of the sub-frame: the low 8 bits of the byte sum. For AA 40 06 00 the sum is
		/// 0xF0, so the checksum is 0xF0. An empty array gives 0.
		/// </summary>
		private byte GetSubcrc(byte[] data)
		{
			int sumval = 0;
			for (int i = 0; i < data.Length; i++)
				sumval += data[i];
			return (byte)(sumval & 0xff);
		}

		/// <summary>
		/// Shifts the 8 bits of ch, most significant first, into a 16-bit register and applies
		/// polynomial 0x1021 each time the bit shifted out was 1. Callers chain calls byte by byte,
		/// starting from 0xFFFF.
		/// </summary>
		internal static ushort calcCRC8(ushort beginner, byte ch)
		{
			byte[] crcBytes;
			byte[] arrayStructure = new byte[2];
			Int32 i;
			byte a;
			byte highbit = 0;
			highbit = 0x80;
			byte ct = 0;
			bool[] tmparry = new bool[16];
			// Each pass handles one bit of ch; highbit walks 0x80, 0x40 … 0x01.
			for (i = 0; i < 8; ++i)
			{
				// The reverse-bytes and reverse-bits steps put bit 15 of the current register at
				// BitArray index 0, so a ends up nonzero exactly when the register's top bit is
				// set before the shift.
				crcBytes = BitConverter.GetBytes(beginner);
				Array.Reverse(crcBytes);
				System.Collections.BitArray bitStructure = new System.Collections.BitArray(crcBytes);

				for (int j = 0; j < bitStructure.Count; j++)
				{
					tmparry[j] = bitStructure[j];
				}
				Array.Reverse(tmparry, 0, 8);
				Array.Reverse(tmparry, 8, 8);
				for (int j = 0; j < bitStructure.Count; j++)
				{
					bitStructure[j] = tmparry[j];
				}
				arrayStructure = BitConverter.GetBytes(bitStructure.Get(0));
				a = arrayStructure[0];
				// The shift drops the top bit, the current data bit of ch enters at bit 0, and if
				// the dropped bit was 1 the register is XORed with 0x1021.
				beginner = (ushort)(beginner << 1);
				ct = (byte)(ch & highbit);

				if (ct != 0)
				{
					beginner += 0x01;
				}
				if (a != 0)
				{
					beginner ^= 0x1021;
				}
				highbit >>= 1;
			}
			return beginner;
		}
		/// <summary>
		/// Computes the outer-frame CRC over the length byte, the opcode byte and the length-byte
		/// count of data bytes from index 3, skipping the 0xFF header. It returns the high byte
		/// first on a little-endian host.
		/// </summary>
		internal static byte[] calcCRC(byte[] command)
		{
			ushort crc = calcCRC8(0xFFFF, command[1]);
			crc = calcCRC8(crc, command[2]);
			byte[] bub = new byte[2];
			// A length of 0 covers only the length and opcode bytes, as in the 5-byte frame from
			// Build_ToOp_Cmds(SubCmdCodeE).
			if (command[1] != 0)
			{
				for (int i = 0; i < command[1]; i++)
				{
					crc = calcCRC8(crc, command[3 + i]);
				}
			}
			bub = BitConverter.GetBytes(crc);
			Array.Reverse(bub);
			return bub;
		}

		/// <summary>
		/// Sub-frame without parameters: the fixed 10-byte prefix, then AA 40, the code, the
		/// checksum and 0xBB. The checksum covers only the bytes from AA onward, not the prefix.
		/// </summary>
		private byte[] Build_ToSubOp_Cmds(SubCmdCodeE udc)
		{
			List<byte> lst_cmd = new List<byte>();
			List<byte> lst_mt = new List<byte>();
			lst_mt.AddRange(getMTbytes());
			lst_cmd.Add(Cmd_A);
			lst_cmd.Add((byte)(Cmd_B & 0xFF));
			lst_cmd.Add((byte)udc);//子功能吗
			lst_cmd.Add(GetSubcrc(lst_cmd.ToArray()));
			lst_cmd.Add(Subendcode);
			lst_mt.AddRange(lst_cmd);
			return lst_mt.ToArray();
		}
		/// <summary>
		/// Sub-frame with parameters. For Get_Baudrate, data {00} gives AA 40 06 00 F0 BB after the
		/// prefix, 16 bytes in all. The checksum is taken before 0xBB is appended, so 0xBB is
		/// excluded.
		/// </summary>
		private byte[] Build_ToSubOp_Cmds(SubCmdCodeE udc, byte[] data)
		{
			List<byte> lst_cmd = new List<byte>();
			List<byte> lst_mt = new List<byte>();
			lst_mt.AddRange(getMTbytes());
			lst_cmd.Add(Cmd_A);
			lst_cmd.Add((byte)(Cmd_B & 0xFF));
			lst_cmd.Add((byte)udc);//子功能吗
			lst_cmd.AddRange(data);
			lst_cmd.Add(GetSubcrc(lst_cmd.ToArray()));
			lst_cmd.Add(Subendcode);
			lst_mt.AddRange(lst_cmd);
			return lst_mt.ToArray();
		}
		
		/// <summary>
		/// Outer frame: 0xFF, payload length, opcode 0xAA, the payload, then two CRC bytes, 5 +
		/// payload length bytes in all. A 16-byte sub-frame becomes 21 bytes. The length is stored
		/// in one byte, so payloads over 255 bytes would be miscounted.
		/// </summary>
		public byte[] Build_ToOp_Cmds(byte[] data)
		{
			byte[] command = new byte[5 + data.Length];
			command[0] = HeaderCode;
			command[1] = (byte)data.Length;
			command[2] = 0xAA;
			for (int i = 0; i < data.Length; i++)
			{
				command[i + 3] = data[i];
			}
			byte[] crc = calcCRC(command);
			command[command.Length - 2] = crc[0];
			command[command.Length - 1] = crc[1];

			return command;
		}
		/// <summary>
		/// Frame with no payload: the opcode byte carries the code itself, and the CRC covers only
		/// the zero length and that code.
		/// </summary>
		public byte[] Build_ToOp_Cmds(SubCmdCodeE Rcc)
		{
			byte[] command = new byte[5];
			command[0] = HeaderCode;
			command[1] = 0x00;
			command[2] = (byte)Rcc;
			byte[] crc = calcCRC(command);
			command[command.Length - 2] = crc[0];
			command[command.Length - 1] = crc[1];

			return command;
		}
		/// <summary>
		/// 公用程序发送仪器指令
		/// </summary>
		/// <param name="data">仪器指令</param>
		/// <param name="time">等待响应时间</param>
		/// <returns>仪器回码</returns>
		internal byte[] SendandRev__(byte[] data, int time)
		{
			// Logs the outgoing frame in hex to the console and to the reader's serial log before
			// writing it.
			string ss = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "--host to reader:";
			for (int i = 0; i < data.Length; i++)
				ss = ss + ' ' + data[i].ToString("X2");
			Console.WriteLine(ss);
			ss = ss + '\n';
			mreader.Serialcommprinter(ss);
			
			// Writes the whole frame, waits the given number of milliseconds (every caller here
			// passes 0), then reads the reply. The opcode passed to getResp2 is byte 2 of the
			// frame, which is 0xAA for every sub-frame command.
			this.bs.Write(data, 0, data.Length);
			Thread.Sleep(time);
			try
			{
				return this.getResp2(data[2]);
			}
			catch (OpFaidedException ex)
			{
				throw ex;
			}
		}
		#endregion

		#region 响应报文解析
		/// <summary>
		/// Reads one reply frame: a 5-byte header (0xFF, length, opcode, two status bytes), then
		/// length + 2 more bytes (data and CRC). It returns the 7 + length bytes only after the
		/// header, opcode, CRC and status checks all pass. A format, opcode or CRC error waits 1.5
		/// s and clears the receive buffer before throwing, so that leftover bytes don't spoil the
		/// next reply.
		/// </summary>
		protected byte[] getResp2(byte opcode)
		{
			byte[] getback = new byte[1000];
			int packleginit = 0;//数组开始位置
			int len = 0;
			int i = 0;
			do
			{
				// Up to 6 reads to collect the 5 header bytes. If they still aren't all in after
				// that, the later checks run on whatever was read.
				len += this.bs.Read(getback, packleginit + len, 5 - len);
			} while (++i < 6 && len < 5);
			int add = 0;
			// Looks for 0xFF in the first three bytes; add becomes the offset of the length and
			// opcode bytes within the header.
			for (int ii = 0; ii < 3; ii++)
			{
				if (getback[ii] == HeaderCode)
				{
					add = ii;
					break;
				}
			}
			
			// The reply must start with 0xFF at index 0, or the frame counts as malformed.
			if (getback[packleginit] != HeaderCode)
			{
				Thread.Sleep(800 + 700);
				this.bs.ClearRecvBuffer();
				throw (new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err));
			}

			// The echoed opcode must match the one sent, or a reply to another command is being
			// read.
			if (getback[2 + add] != opcode)
			{
				Thread.Sleep(800 + 700);
				this.bs.ClearRecvBuffer();
				throw (new OpFaidedException(Reader_ErrCode.opcode_err));
			}
			packleginit += 5;
			len = 0;
			i = 0;
			do
			{
				// Up to 200 reads, 5 ms apart, to collect the length + 2 remaining bytes. For
				// length 0x10 that is 18 bytes, after which the loop stops early.
				len += this.bs.Read(getback, packleginit + len, getback[1 + add] + 2 - len);
				Thread.Sleep(5);
			} while (++i < 200 && len < getback[1 + add] + 2);

			//判断CRC
			byte[] temp = new byte[7 + getback[1 + add]];
			// The frame is the 5 header bytes plus length data bytes plus 2 CRC bytes; length 0x10
			// gives 23 bytes, copied from offset add.
			Array.Copy(getback,add, temp, 0, temp.Length);
			string ss = DateTime.Now.ToString() + "--reader to host:";
			for (int i2 = 0; i2 < temp.Length; i2++)
				ss = ss + ' ' + temp[i2].ToString("X2");
			Console.WriteLine(ss);
			ss = ss + '\n';
			mreader.Serialcommprinter(ss);
			byte[] crc = new byte[2];
			byte[] dt = new byte[temp.Length- 2];
			Array.Copy(temp, 0, dt, 0, dt.Length);
			// The CRC is computed by the reader library over everything but the last two bytes and
			// compared as a 16-bit value with those two bytes.
			crc = M5eReader.R2000Command.calcReturnCRC(dt);
			if (ByteConv.ToU16(temp, temp.Length - 2) != ByteConv.ToU16(crc, 0))
			{
				Thread.Sleep(800 + 700);
				this.bs.ClearRecvBuffer();
				throw (new OpFaidedException(Reader_ErrCode.MSG_CRC_ERROR));
			}
			// Either status byte nonzero throws a general Exception whose text holds both bytes in
			// hex, for example "error:0400". This exception is not an OpFaidedException.
			if (temp[3] + temp[4] != 0)
			{
				throw new Exception("error:" + temp[3].ToString("X2") + temp[4].ToString("X2"));
			}
			return temp;
		}

		/// <summary>
		/// Decodes a reply's data by the sub-code at index 12, with parameters starting at index
		/// 14. A first parameter byte of 0x5A marks a default setting in several branches. It
		/// returns an int, a uint[], a ushort[], a byte[], a bool or an enum, depending on the
		/// sub-code; a code not handled here gives null.
		/// </summary>
		protected object GetValue(byte[] data)
		{
			SubCmdCodeE mscc = (SubCmdCodeE)data[12];
			int start = 14;
			int thislen = 0;
			switch (mscc)
			{
				case SubCmdCodeE.ANTNPOWER:
					ushort[] idpower = null;
					// Default marker: returned as {0x5A, 0, 0} instead of a table.
					if (data[start] == 0x5A)
					{
						idpower = new ushort[3];
						idpower[0] = 0x5A;
						idpower[1] = 0x00;
						idpower[2] = 0x00;
					}
					else
					{
						if (isex10)
						{
							// The total length fixes the table size: 4 single header bytes, then
							// groups of 7 bytes (antenna byte plus three 16-bit big-endian
							// values). 25 = 18 + 7 gives 1 group and 8 entries; 32, 46, 74 and 130
							// give 2, 4, 8 and 16 groups. Any other length leaves idpower null.
							if (data.Length == 25)
							{
								idpower = new ushort[8];
								int lenpower = 0;
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								// Each pass stores the antenna byte and three values, then skips
								// the 6 value bytes. Only lengths that land exactly on the end
								// stop the loop cleanly.
								do
								{
									idpower[lenpower++] = data[start++];
									idpower[lenpower++] = (UInt16)((data[start] << 8) | data[start + 1]);
									idpower[lenpower++] = (UInt16)((data[start + 2] << 8) | data[start + 3]);
									idpower[lenpower++] = (UInt16)((data[start + 4] << 8) | data[start + 5]);
									start += 6;
								} while (start < data.Length);
							}
							else if (data.Length == 32)
							{
								idpower = new ushort[12];
								int lenpower = 0;
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								do
								{
									idpower[lenpower++] = data[start++];
									idpower[lenpower++] = (UInt16)((data[start] << 8) | data[start + 1]);
									idpower[lenpower++] = (UInt16)((data[start + 2] << 8) | data[start + 3]);
									idpower[lenpower++] = (UInt16)((data[start + 4] << 8) | data[start + 5]);
									start += 6;
								} while (start < data.Length);
							}
							else if (data.Length == 46)
							{
								idpower = new ushort[20];
								int lenpower = 0;
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								do
								{
									idpower[lenpower++] = data[start++];
									idpower[lenpower++] = (UInt16)((data[start] << 8) | data[start + 1]);
									idpower[lenpower++] = (UInt16)((data[start + 2] << 8) | data[start + 3]);
									idpower[lenpower++] = (UInt16)((data[start + 4] << 8) | data[start + 5]);
									start += 6;
								} while (start < data.Length);
							}
							else if (data.Length == 74)
							{
								idpower = new ushort[36];
								int lenpower = 0;
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								do
								{
									idpower[lenpower++] = data[start++];
									idpower[lenpower++] = (UInt16)((data[start] << 8) | data[start + 1]);
									idpower[lenpower++] = (UInt16)((data[start + 2] << 8) | data[start + 3]);
									idpower[lenpower++] = (UInt16)((data[start + 4] << 8) | data[start + 5]);
									start += 6;
								} while (start < data.Length);
							}
							else if (data.Length == 130)
							{
								idpower = new ushort[68];
								int lenpower = 0;
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								do
								{
									idpower[lenpower++] = data[start++];
									idpower[lenpower++] = (UInt16)((data[start] << 8) | data[start + 1]);
									idpower[lenpower++] = (UInt16)((data[start + 2] << 8) | data[start + 3]);
									idpower[lenpower++] = (UInt16)((data[start + 4] << 8) | data[start + 5]);
									start += 6;
								} while (start < data.Length);
							}
						}
						else
						{
							// For other modules the size comes from the bytes left after index 14.
							// 24 to 59 bytes are read as one header byte and up to 4 groups, for
							// example 29 = 1 + 4·7, filling all 17 entries.
							if (data.Length - start >= 4 * 6 && data.Length - start < 10 * 6)
							{
								idpower = new ushort[17];
								idpower[0] = data[start++];
								int lenpower = 1;
								do
								{
									idpower[lenpower++] = data[start++];
									idpower[lenpower++] = (UInt16)((data[start] << 8) | data[start + 1]);
									idpower[lenpower++] = (UInt16)((data[start + 2] << 8) | data[start + 3]);
									idpower[lenpower++] = (UInt16)((data[start + 4] << 8) | data[start + 5]);
									start += 6;
									// After the third group, the three values of groups 2 and 3
									// swap while their antenna bytes stay put. This undoes the 2/3
									// antenna swap that Set_Ant_Power_Time applies to 4-entry
									// tables.
									if (lenpower == 13)
									{
										ushort hl = idpower[6];
										idpower[6] = idpower[10];
										idpower[10] = hl;
										hl = idpower[7];
										idpower[7] = idpower[11];
										idpower[11] = hl;
										hl = idpower[8];
										idpower[8] = idpower[12];
										idpower[12] = hl;
									}
								} while (start < data.Length);
							}
							else if (data.Length - start >= 10 * 6 && data.Length - start < 100)
							{
								// 60 to 99 bytes: 4 header bytes and up to 8 groups, for example
								// 60 = 4 + 8·7 giving 36 entries.
								idpower = new ushort[36];
								int lenpower = 0;
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								do
								{
									idpower[lenpower++] = data[start++];
									idpower[lenpower++] = (UInt16)((data[start] << 8) | data[start + 1]);
									idpower[lenpower++] = (UInt16)((data[start + 2] << 8) | data[start + 3]);
									idpower[lenpower++] = (UInt16)((data[start + 4] << 8) | data[start + 5]);
									start += 6;
								} while (start < data.Length);
							}
							else if (data.Length - start >= 116)
							{
								// 116 bytes or more: 4 header bytes and up to 16 groups (116 = 4 +
								// 16·7, 68 entries).
								idpower = new ushort[68];
								int lenpower = 0;
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								idpower[lenpower++] = data[start++];
								do
								{
									idpower[lenpower++] = data[start++];
									idpower[lenpower++] = (UInt16)((data[start] << 8) | data[start + 1]);
									idpower[lenpower++] = (UInt16)((data[start + 2] << 8) | data[start + 3]);
									idpower[lenpower++] = (UInt16)((data[start + 4] << 8) | data[start + 5]);
									start += 6;
								} while (start < data.Length);
							}
							else
							{
								// Remaining lengths (under 24, or 100 to 115): skip 3 bytes and
								// read a single antenna byte and three values, 10 bytes in all.
								idpower = new ushort[4];
								start += 3;
								idpower[0] = (data[start++]);
								idpower[1] = (UInt16)((data[start] << 8) | data[start + 1]);
								idpower[2] = (UInt16)((data[start + 2] << 8) | data[start + 3]);
								idpower[3] = (UInt16)((data[start + 4] << 8) | data[start + 5]);
							}
						}
					}
					return idpower;
				case SubCmdCodeE.FRENQENCY:
					// 0x5A (default) and 0x01 (a single 4-byte big-endian value) both come back as
					// an int; Get_Frenqency turns either into an empty array.
					if (data[start] == 0x5A)
						return 0x5A;
					if (data[start] == 0x01)
					{
						return ((data[start + 1] << 24) | (data[start + 2] << 16) | (data[start + 3] << 8) | data[start + 4]);
					}
					List<uint> fr = new List<uint>();
					// Otherwise every 4 bytes from index 14 form one big-endian frequency, so the
					// parameter length must be a multiple of 4.
					for (int i = start; i < data.Length; i += 4)
					{
						fr.Add((uint)data[i] << 24 | (uint)data[i + 1] << 16 | (uint)data[i + 2] << 8 | data[i + 3]);
					}
					return fr.ToArray();
				case SubCmdCodeE.TGAPROTOCOL:
				case SubCmdCodeE.BAUDRATE:
					// Both codes return a 4-byte big-endian int.
					return ((data[start] << 24) | (data[start + 1] << 16) | (data[start + 2] << 8) | data[start + 3]);
				case SubCmdCodeE.PROTOCOL:
					if (data[start] == 0x5A)
					{
						return 0x5A;
					}
					if (data[start] == 0x05)
					{
						// Reached only when the first byte is 0x05; the next byte selects the
						// parameter and its value starts 2 bytes after that 0x05.
						switch ((Param_Protocol)data[start + 1])
						{
							case Param_Protocol.Gen2_Session:
								return (Gen2.Session)data[start + 2];
							case Param_Protocol.Gen2_Target:
								// Byte pairs match Set_ProtocolConfig: 01 00 gives A, 01 01 gives
								// B, 00 00 gives AB, 00 01 gives BA.
								if (data[start + 2] == 0x00)
								{
									if (data[start + 3] == 0x00)
										return Gen2.Target.AB;
									else
										return Gen2.Target.BA;
								}
								else
								{
									if (data[start + 3] == 0x00)
										return Gen2.Target.A;
									else
										return Gen2.Target.B;
								}
							case Param_Protocol.Gen2_M:
								// A single value byte means the high byte was 0xFF and was not
								// sent, so 0x03 comes back as 0xFF03; two bytes form a big-endian
								// value.
								return data.Length == start + 3 ? 0xFF00 | data[start + 2] : data[start + 2] << 8 | data[start + 3];
							case Param_Protocol.Gen2_Q:
								// A lone 0x00 byte is the -1 (automatic) case written by
								// Set_ProtocolConfig; otherwise only the low byte at start + 3 is
								// returned.
								if ((int)data[start + 2] == 0x00 && data.Length == start + 3)
								{
									return -1;
								}
								else
								{
									return (int)(data[start + 3]);
								}
						}
					}
					break;
				case SubCmdCodeE.READERCONFIG:
					if (data[start] == 0x5A)
					{
						return 0x5A;
					}
					// The value sits after the 0x01 and the parameter byte. Any other first byte
					// gives null, which the int cast in Get_ReaderConfig rejects with an
					// exception.
					if (data[start] == 0x01)
						return (int)data[start + 2];
					break;
				case SubCmdCodeE.REGION:
					LanmeBex.Region st = LanmeBex.Region.OPEN;
					// Maps known region codes directly; the 0x5A default reads as NA, and any
					// other code goes through the reader library's RegionToTM.
					if (data[start] == 0x01)
						st = LanmeBex.Region.NA;
					else if (data[start] == 0x06)
						st = LanmeBex.Region.PRC;
					else if (data[start] == 0x08)
						st = LanmeBex.Region.EU3;
					else if (data[start] == 0x0A)
						st = LanmeBex.Region.PRC2;
                    else if (data[start] == 0x5A)
                        st = LanmeBex.Region.NA;
                    else if (data[start] == 0x03)
                        st = LanmeBex.Region.KR;
                    else if (data[start] == 0x05)
                        st = LanmeBex.Region.JP;
                    else if (data[start] == 0x04)
                        st = LanmeBex.Region.IN;
                    else
						st = M5eReader.RegionToTM((Region)data[start]);
					return st;
				case SubCmdCodeE.RUNTOAPP:
					// Big-endian 4 bytes compared with defval; any other value, including 0, gives
					// false.
					uint rtapp = ((uint)data[start + 0] << 24 | (uint)data[start + 1] << 16 | (uint)data[start + 2] << 8 | data[start + 3]);
					if(rtapp==defval)
						return true;
					return false;
				case SubCmdCodeE.UPLOAD:
					byte[] upcfg=new byte[9];
					for(int i=0;i<9;i++)
                        upcfg[i] = data[start+i];
					return upcfg;
			}

			return null;
		}
		#endregion

		#region app
		/// <summary>
		/// Payload: the set byte, then defval or zero as 4 big-endian bytes. A nonzero reply status
		/// gives false, while errors inside getResp2 throw.
		/// </summary>
		public bool Set_AutoApp(bool val)
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_set);
			// BitConverter gives little-endian bytes on common hosts; the Reverse that follows
			// makes them big-endian, and every setter below relies on the same pair of steps.
			uint uval = val ? defval : 0x00;
			byte[] buf = BitConverter.GetBytes(uval);
			Array.Reverse(buf);
			data.AddRange(buf);
			
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.RUNTOAPP, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				return false;
			return true;
		}
		/// <summary>
		/// The reply is decoded by GetValue's RUNTOAPP branch; a nonzero status throws instead of
		/// returning false.
		/// </summary>
		public bool Get_AutoApp()
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_get);
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.RUNTOAPP, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				throw new OpFaidedException(Reader_ErrCode.OPFAILED);
			return (bool)this.GetValue(rv.Data);
		}
		#endregion
		
		#region 波特率
		public bool Set_Baudrate(int val)
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_set);
			// The 4 bytes of val are sent big-endian after the set byte.
			byte[] buf = BitConverter.GetBytes(val);
			Array.Reverse(buf);
			data.AddRange(buf);
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.BAUDRATE, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				return false;
			return true;
		}
		public int Get_Baudrate()
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_get);
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.BAUDRATE, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				throw new OpFaidedException(Reader_ErrCode.OPFAILED);
			return (int)this.GetValue(rv.Data);
		}
		#endregion

		#region 天线功率
		/// <summary>
		/// rpower, wpower and time are read at the same index, so wpower and time must be at least
		/// as long as rpower. isdef sends only the 0x5A default marker.
		/// </summary>
		public bool Set_Ant_Power_Time(ushort[] rpower, ushort[] wpower, ushort[] time, bool isdef)
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_set);
			if (isdef)
				data.Add(0x5A);
			else
			{
				// The 0x00 placeholder is replaced at the end by the length of everything after
				// index 2.
				data.Add(0x00);
				data.Add(0x91);
				data.Add(04);
				for (int i = 0; i < rpower.Length; i++)
				{
                    if(isex10)
                        data.Add((byte)(i + 1));
                    else
                    {
                        // For non-isex10 modules with exactly 4 entries, the second entry is sent
                        // as antenna 3 and the third as antenna 2; GetValue swaps them back when
                        // reading.
                        if (i == 1 && rpower.Length == 4)
                            data.Add(3);
                        else if (i == 2 && rpower.Length == 4)
                            data.Add(2);
                        else
                            data.Add((byte)(i + 1));
                    }
					byte[] t1 = BitConverter.GetBytes(rpower[i]); Array.Reverse(t1); data.AddRange(t1);
					byte[] t2 = BitConverter.GetBytes(wpower[i]); Array.Reverse(t2); data.AddRange(t2);
					byte[] t3 = BitConverter.GetBytes(time[i]); Array.Reverse(t3); data.AddRange(t3);
				}
				// For 4 antennas the list holds 4 + 4·7 = 32 bytes, so this byte becomes 29.
				data[1] = (byte)(data.Count - 3);
			}
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.ANTNPOWER, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				return false;
			return true;
		}
		public ushort[] Get_Ant_Power_Time()
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_get);
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.ANTNPOWER, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				throw new OpFaidedException(Reader_ErrCode.OPFAILED);
			return (ushort[])this.GetValue(rv.Data);
		}
		#endregion

		#region ANT端口
		/// <summary>
		/// Antenna numbers go as duplicated byte pairs after 91 02. For the SLR1100 module type,
		/// ports 2 and 3 are swapped.
		/// </summary>
		public bool Set_Ant_Port(int[] ant , bool isdef)
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_set);
			if (isdef)
				data.Add(0x5A);
			else
			{
				data.Add(0x00);
				data.Add(0x91);
				data.Add(02);
				for (int i = 0; i < ant.Length; i++)
				{
					if (ant[i] == 2 && module == Reader.Module_Type.MODOULE_SLR1100)
					{
						data.Add(3); data.Add(3);
					}
					else if (ant[i] == 3 && module == Reader.Module_Type.MODOULE_SLR1100)
					{
						data.Add(2); data.Add(2);
					}
					else
					{
						data.Add((byte)(ant[i])); data.Add((byte)(ant[i]));
					}
				}
				// For ant {1, 2} on another module the list is 01 xx 91 02 01 01 02 02, so xx
				// becomes 5.
				data[1] = (byte)(data.Count - 3);
			}
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.ANTNPOWER, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				return false;
			return true;
		}
		#endregion
		
		#region Region
		/// <summary>
		/// The result is the Region decoded by GetValue, returned as object.
		/// </summary>
		public object Get_Region()
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_get);
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.REGION, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				throw new OpFaidedException(Reader_ErrCode.OPFAILED);
			return this.GetValue(rv.Data);
		}
		public bool Set_Region(LanmeBex.Region reg , bool isdef)
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_set);
			if(isdef)
			{
				data.Add(0x5A);
			}
			else
			{
				// The region goes through the reader library's RegionToM5e and is sent as one
				// byte.
				Region M5eRegion = M5eReader.RegionToM5e(reg);
				data.Add((byte)M5eRegion);
			}
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.REGION, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				return false;
			return true;
		}
		#endregion

		#region 频率
		public bool Set_Frenqency(int[] val , bool isdef)
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_set);
			if (isdef)
				data.Add(0x5A);
			else
			{
				int[] vala = val;
				// The count byte is the number of frequency bytes: two frequencies give 8,
				// followed by 0x95 and eight big-endian bytes.
				data.Add((byte)(vala.Length * 4));
				data.Add(0x95);
				foreach (var item in vala)
				{
					byte[] fre = BitConverter.GetBytes(item);
					Array.Reverse(fre);
					data.AddRange(fre);
				}
			}
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.FRENQENCY, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				return false;
			return true;
		}
		public uint[] Get_Frenqency()
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_get);
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.FRENQENCY, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				throw new OpFaidedException(Reader_ErrCode.OPFAILED);
			object tt=this.GetValue(rv.Data);
			// An int from GetValue means a default marker or a single value rather than a
			// frequency list.
			if (tt is int)
				return new uint[0];
			return (uint[])tt;	
		}
		// time
		public bool Set_Frenqency_time(int val, bool isdef)
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_set);
			if (isdef)
				data.Add(0x5A);
			else
			{
				// Fixed layout 05 95 01 followed by the 4-byte big-endian time; the 0x01 is what
				// GetValue uses to tell a time apart from a frequency list.
				data.Add(0x05);
				data.Add(0x95);
				data.Add(0x01);
                byte[] tl = BitConverter.GetBytes(val); Array.Reverse(tl); data.AddRange(tl);
			}
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.FRENQENCY, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				return false;
			return true;
		}
		public int Get_Frenqency_time()
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_get);
			// The extra 0x01 asks for the time value instead of the frequency list.
			data.Add(0x01);
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.FRENQENCY, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				throw new OpFaidedException(Reader_ErrCode.OPFAILED);
			int tt = (int)this.GetValue(rv.Data);
			// The 0x5A default marker comes back as -1 to the caller.
			if (tt == 0x5A)
				return -1;
			return tt;
		}
		#endregion

		#region 读写器配置
		public bool Set_ReaderConfig(Param_ReaderConf rcf, int val, bool isdef)
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_set);
			if (isdef)
				data.Add(0x5A);
			else
			{
				// Payload 01, parameter, value. Only the low byte of val is sent, so values above
				// 255 wrap.
				data.Add(0x01);
				data.Add((byte)rcf);
				data.Add((byte)val);
			}
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.READERCONFIG, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				return false;
			return true;
		}
		public int Get_ReaderConfig(Param_ReaderConf rcf)
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_get);
			data.Add(0x01);
			data.Add((byte)rcf);
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.READERCONFIG, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				throw new OpFaidedException(Reader_ErrCode.OPFAILED);
			int tt= (int)this.GetValue(rv.Data);
			if (tt==0x5A)
				return 0x5A;
			return tt;
		}
		#endregion

		#region 通信协议
		/// <summary>
		/// val is sent as a 4-byte big-endian field whose top three bytes are always zero, so only
		/// its low byte reaches the module.
		/// </summary>
		public bool Set_TagProtocolConfig(int val)
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_set);
			data.Add(0x00);
			data.Add(0x00);
			data.Add(0x00);
			data.Add((byte)val);
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.TGAPROTOCOL, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				return false;
			return true;
		}
		public object Get_TagProtocolConfig()
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_get);
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.TGAPROTOCOL, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				throw new OpFaidedException(Reader_ErrCode.OPFAILED);
			int tt = (int)this.GetValue(rv.Data);
			if (tt == 0x5A)
				return 0x5A;
			return tt;
		}
		#endregion

		#region EpcLen
		//gen2
		public bool Set_ProtocolConfig(Param_Protocol rcf, int val, bool isdef)
		{
			// Payload after the set byte: 0x05, the parameter selector, then a value whose width
			// depends on the parameter, or the lone 0x5A default marker.
			List<byte> data = new List<byte>();
			data.Add(Subcmd_set);
			if (isdef)
				data.Add(0x5A);
			else
			{
				data.Add(0x05);
				data.Add((byte)rcf);
				switch (rcf)
				{
					case Param_Protocol.Gen2_M:
                        // A high byte of 0xFF is left off and only the low byte is sent; GetValue
                        // restores it when it sees a single value byte.
                        Gen2.Gen2Modes md = (Gen2.Gen2Modes)(ushort)val;
						ushort M = (ushort)md;
						if ((byte)((M >> 8) & 0xff) == 0xff)
						{
							data.Add((byte)(M & 0xff));
						}
						else
						{
							data.Add((byte)((M >> 8) & 0xff));
							data.Add((byte)(M & 0xff));
						}
						break;
					case Param_Protocol.Gen2_Session:
						data.Add((byte)(val));
						break;
					case Param_Protocol.Gen2_Q:
						// -1 is sent as a lone 0x00; any other value is sent as two big-endian
						// bytes.
						if (val == -1)
						{
							data.Add(0x00);
						}
						else
						{
							ushort Qv = (ushort)val;
							data.Add((byte)(Qv >> 8));
							data.Add((byte)(Qv & 0xFF));
						}
						break;
					case Param_Protocol.Gen2_Target:
						// val 0 and 1 become 01 00 and 01 01, val 2 becomes 00 00, and any other
						// value becomes 00 01.
						if (val == 0 || val == 1)
						{
							data.Add((byte)(0x01));
							data.Add((byte)(val));
						}
						else
						{
							data.Add((byte)(0x00));
							if (val == 2)
								data.Add((byte)(0x00));
							else
								data.Add((byte)(0x01));
						}
						break;
				}
			}
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.PROTOCOL, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				return false;
			return true;
		}
		public object Get_ProtocolConfig(Param_Protocol rcf)
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_get);
			data.Add(0x05);
			data.Add((byte)rcf);
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.PROTOCOL, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				throw new OpFaidedException(Reader_ErrCode.OPFAILED);
			// The value decoded by GetValue is unboxed to int.
			int tt = (int)this.GetValue(rv.Data);
			if (tt == 0x5A)
				return 0x5A;
			return tt;
		}
		#endregion

		#region UploadConfig
		//gen2
		public object Get_UploadConfig()
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_get);
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.UPLOAD, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				throw new OpFaidedException(Reader_ErrCode.OPFAILED);
			// The 9 reply bytes become 6 ints: a 16-bit value, three single bytes, then two 16-bit
			// values, all big-endian.
			byte[] tup =(byte[])this.GetValue(rv.Data);
			int[] tmp = new int[6];
			int i = 0;
			tmp[i++] = (tup[0] << 8 | tup[1]);
			tmp[i++] = tup[2];
			tmp[i++] = tup[3];
			tmp[i++] = tup[4];
			tmp[i++] = (tup[5] << 8 | tup[6]);
			tmp[i++] = (tup[7] << 8 | tup[8]);
			return tmp;
		}
        public bool Set_UploadConfig(int[] ival)
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_set);
            int ii = 0;
            // Inverse of Get_UploadConfig: ival needs at least 6 entries. Entries 0, 4 and 5 are
            // cut to 16 bits, and entries 1 to 3 to one byte.
            byte iv = (byte)((ival[ii] & 0xff00) >> 8);
            data.Add(iv);
            iv = (byte)(ival[ii] & 0xff);
            data.Add(iv); ii++;
            iv = (byte)(ival[ii]);
            data.Add(iv); ii++;
            iv = (byte)(ival[ii]);
            data.Add(iv); ii++;
            iv = (byte)(ival[ii]);
            data.Add(iv); ii++;
            iv = (byte)((ival[ii] & 0xff00) >> 8);
            data.Add(iv); 
            iv = (byte)(ival[ii] & 0xff);
            data.Add(iv); ii++;
            iv = (byte)((ival[ii] & 0xff00) >> 8);
            data.Add(iv);
            iv = (byte)(ival[ii] & 0xff);
            data.Add(iv); ii++;
            byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.UPLOAD, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				return false;
			return true;
		}
        #endregion

		#region 扩展
		/// <summary>
		/// Sends only the set byte under RESET; a nonzero status gives false.
		/// </summary>
		public bool Set_default()
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_set);
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.RESET, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				return false;
			return true;
		}
		/// <summary>
		/// Same shape as Set_default but with the READYUPDATE code.
		/// </summary>
		public bool ReadyToUpdate()
		{
			List<byte> data = new List<byte>();
			data.Add(Subcmd_set);
			byte[] send = Build_ToSubOp_Cmds(SubCmdCodeE.READYUPDATE, data.ToArray());
			byte[] sendcmd = Build_ToOp_Cmds(send);
			LanmeBex.IntegratedReader.DataCmdReturn rv = new LanmeBex.IntegratedReader.DataCmdReturn();
			rv.GetData(SendandRev__(sendcmd, 0));
			if (rv.Status != 0)
				return false;
			return true;
		}
		#endregion
		/// <summary>
		/// Dispose does not suppress finalization, so CloseLog can run both from an explicit
		/// Dispose and again from the finalizer.
		/// </summary>
		~ModuleSaveParams()
		{
			this.Dispose();
		}
		#region IDisposable 成员

		/// <summary>
		/// Disposal only calls CloseLog; the byte stream taken from the reader is not closed here.
		/// </summary>
		public void Dispose()
		{
			this.CloseLog();
		}
		#endregion
		public void CloseLog()
		{
			
		}
	}
}
