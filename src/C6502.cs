/*
 * Emulates a 6502 processor together with a small machine's memory map. The map is a 64 KiB array,
 * keyboard rows read at fixed addresses between 0x83fe and 0x87fd, a cassette input at 0x87ff, and
 * a one-bit beeper toggled by writes to 0x8800. Run fetches the opcode byte at PC and dispatches
 * it through a 256-entry delegate table that InstallOpcodes fills; each handler decodes its
 * operand, adds its cycle cost to clock and updates registers and flags. Accesses that may reach
 * the I/O range go through GetLocation and SetLocation, while zero-page and stack accesses index M
 * directly. Callers construct the object, load memory with LoadBytes, call Reset to take the start
 * address from the reset vector, then call Run repeatedly with a tick budget.
 */
using System;

namespace OraoX
{
	public class C6502
	{
		#region /* Constants */

		/* NMI interrupt vector address */
		private const ushort NMI_VEC = 0xfffa;
		/* RST interrupt vector address */
		private const ushort RST_VEC = 0xfffc;
		/* IRQ interrupt vector address */
		private const ushort IRQ_VEC = 0xfffe;

		#endregion /* Constants */

		#region Variables
		// Clock
		private ulong clock;
		/* Registers */
		public ushort PC;
		public byte A;
		public byte X;
		public byte Y;
		/// <summary>
		/// Stack pointer; the stack lives at 0x100 + S in page 1 and grows downward, wrapping
		/// inside that page because S is a byte.
		/// </summary>
		public byte S;
		/* Processor Status - Flags */
		public bool fC;
		public bool fZ;
		public bool fI;
		public bool fD;
		public bool fB;
		public bool fV;
		public bool fN;
		/// <summary>
		/// Counts reads of keyboard port addresses; checkKeys increments it once per matched port
		/// read.
		/// </summary>
		public long kbdReads;

		// Emulation of the Tape Player as well as the beeper
		public byte[] Tape;
		/// <summary>
		/// Index into Tape of the byte whose bits are being played; reads only proceed while it is
		/// above 0 and below Tape.Length.
		/// </summary>
		public int TapePos;
		/// <summary>
		/// Mask of the next bit to play from Tape[TapePos], starting at 1 so bits go out least
		/// significant first.
		/// </summary>
		public byte Bit;
		/// <summary>
		/// Reads still to return 0 (cntZ) and then 0xff (cntO) for the bit currently being played.
		/// </summary>
		public byte cntZ = 0;
		public byte cntO = 0;
		/// <summary>
		/// Set on every read of 0x87ff; this class only ever sets it.
		/// </summary>
		public bool readingTape;

		// Mostly for the beeper (which should output 4800 timer counts per sec. Timer called at 44100/sec.)
		public bool Beeper;
		/// <summary>
		/// Next free slot in WaveBuf.
		/// </summary>
		public int WavePtr;
		/// <summary>
		/// Clock value at the last beeper write, used by AddWave to measure how long the previous
		/// level lasted.
		/// </summary>
		public ulong lastWaveAdd;

		#endregion /* Variables */

		#region Properties
		/// <summary>
		/// Processor Status Register
		/// </summary>
		public byte P
		{
			get
			{
				// Bit 5 is always reported set. With fC, fZ and fN true the result is 0x20 | 0x01
				// | 0x02 | 0x80 = 0xA3.
				byte ret = (1 << 5);
				if (fC) ret |= (1 << 0);
				if (fZ) ret |= (1 << 1);
				if (fI) ret |= (1 << 2);
				if (fD) ret |= (1 << 3);
				if (fB) ret |= (1 << 4);
				if (fV) ret |= (1 << 6);
				if (fN) ret |= (1 << 7);
				return ret;
			}
			set
			{
				// Bit 5 of the written value is ignored because no flag field backs it.
				fC = (value & 0x01) != 0;
				fZ = (value & 0x02) != 0;
				fI = (value & 0x04) != 0;
				fD = (value & 0x08) != 0;
				fB = (value & 0x10) != 0;
				fV = (value & 0x40) != 0;
				fN = (value & 0x80) != 0;
			}
		}

		public ulong Clock
		{
			get
			{
				return clock;
			}
		}
		#endregion /* Properties */
		public C6502()
		{
			// Unloaded memory reads as 0xff, including the interrupt vectors until LoadBytes
			// writes them.
			for (int i = 0; i < 65536; i++)
			{
				M[i] = 0xff;
			}
			for (int i = 0; i < 256; i++)
			{
				KeyPressed[i] = false;
				kbdReadStamps[i] = 0L;
			}
			kbdReads = 0L;
			// Must run before Run, otherwise the dispatch table holds null delegates.
			InstallOpcodes();

			clock = 0;
			// Clears every flag. PC and S stay 0 until Reset is called.
			P = 0;
		}

		public ulong Run(ulong ticks)
		{
			// clock counts only the current Run call. The last instruction may go past ticks, so
			// the returned value can be larger than requested. lastWaveAdd moves back with the
			// clock (wrapping below zero), so AddWave still counts the ticks since the last write.
			lastWaveAdd -= clock;
			// Worked example: if the previous Run ended at clock 1005 and the last beeper write
			// was at 900, lastWaveAdd becomes 900 - 1005, which wraps to a huge value; AddWave's
			// later clock - lastWaveAdd wraps back to the true 105 + new ticks.
			clock = 0;
			/* Run for X clock ticks, return how many were executed */
			while (clock < ticks)
			{
				// Fetch, advance PC past the opcode, then let the handler read its operands from
				// the new PC.
				Opcodes[M[PC++]]();
			}
			return clock;
		}

		public void TriggerIRQInterrupt()
		{
			interrupt(IRQ_VEC, true);
		}

		public void TriggerNMIInterrupt()
		{
			interrupt(NMI_VEC, true);
		}

		public void Reset()
		{
			/* 6502 init */
			S = 0xff;
			P = 0x00;
			// Reads the little-endian start address from 0xfffc/0xfffd, so the ROM image must be
			// loaded before Reset runs.
			PC = WORD(GetLocation(RST_VEC), GetLocation((ushort)(RST_VEC + 1)));
		}

		private byte MSB(ushort u16)
		{
			return (byte)(u16 >> 8);
		}

		private byte LSB(ushort u16)
		{
			return (byte)(u16 & 0xff);
		}

		private ushort WORD(byte lsb, byte msb)
		{
			// Example: WORD(0x34, 0x12) gives 0x1234.
			return (ushort)(lsb | (msb << 8));
		}

		private void set_fNZ(byte u8)
		{
			fN = ((u8 & 0x80) != 0);
			fZ = (u8 == 0);
		}

		private byte pull()
		{
			// Increment before reading, the mirror of push: with S = 0xff, pull wraps S to 0x00
			// and reads 0x100.
			S++;
			return M[0x100 + S];
		}

		private void push(byte data)
		{
			// Write then decrement, so S always points at the next free slot; with S = 0xff the
			// byte lands at 0x1ff.
			M[0x100 + S] = data;
			S--;
		}

		private void interrupt(ushort intr_vector, bool isExternal)
		{
			// External interrupts (IRQ, NMI) clear B and charge their own 7 cycles. BRK clears
			// nothing and skips the padding byte after its opcode, and op00 has already charged
			// its cycles.
			if (isExternal)
			{
				fB = false;
				clock += 7;
			}
			else
			{
				fB = true;
				PC++;
			}
			// High byte, low byte, then status, the order iRTI pulls in reverse; the pushed P
			// carries the fB value just chosen.
			push(MSB(PC));
			push(LSB(PC));
			push(P);
			fI = true;
			// Reads the vector little-endian from intr_vector and intr_vector + 1.
			var ilo = GetLocation(intr_vector++);
			var ihi = GetLocation(intr_vector);
			PC = WORD(ilo, ihi);
		}

		private void br(bool cond, ushort ea)
		{
			/* operation:
			 * if (cond) pc=ea;
			 * 
			 * Note: 1 cycle is worth adding if branch
			 * is taken and another one if a page is
			 * crossed
			 */
			if (cond)
			{
				clock += (ulong)((MSB(PC) == MSB(ea)) ? 1 : 2);
				PC = ea;
			}
		}

		/* Addressing mode calculations */

		private ushort aABX(ulong eclk)
		{
			// A page-cross penalty of eclk cycles is added when the low byte plus X carries, e.g.
			// lo = 0xF0, X = 0x20 gives 0x110. Stores and read-modify-write ops pass 0 because
			// their cycle count is fixed.
			byte lo = M[PC++];
			if ((lo + X) > 0xff) clock += eclk;

			byte hi = M[PC++];
			// The ushort cast wraps the sum, so 0xFFFF + 1 addresses 0x0000.
			return (ushort)((lo | (hi << 8)) + X);
		}

		private ushort aABY(ulong eclk)
		{
			byte lo = M[PC++];
			if ((lo + Y) > 0xff) clock += eclk;

			byte hi = M[PC++];
			return (ushort)((lo | (hi << 8)) + Y);
		}

		private ushort aIDX()
		{
			// The zero-page pointer is at (operand + X) mod 256, and t++ wraps inside page 0:
			// operand 0xFE with X = 1 takes the low byte from 0xFF and the high byte from 0x00.
			byte t, u, v;
			/* IND reads: IAL, IAH = 16 bit address
			 * EAL = (IAL + X)%256 points to an address in 0 page
			 * operand = [EAL]
			 */
			t = (byte)(M[PC++] + X);
			u = M[t++];
			v = M[t];

			return (ushort)(u | (v << 8));
		}

		private ushort aIDY(ulong eclk)
		{
			byte t, u, v;
			/* IND reads: IAL, IAH = 16 bit address
			 * EAL = (IAL)%256 points to an address in 0 page
			 * EA = EAL + Y
			 * operand = [EAL]
			 */
			t = M[PC++];
			// The pointer's high byte wraps within page 0 as in aIDX; Y is then added to the full
			// 16-bit pointer, with the penalty charged when the pointer's low byte plus Y passes
			// 0xff.
			u = M[t++];
			v = M[t];
			if ((u + Y) > 0xff) clock += eclk;

			return (ushort)((u | (v << 8)) + Y);
		}

		private ushort aIND()
		{
			byte lo, hi;
			ushort adr;
			byte ptrlo, ptrhi;
			/* accepts 16-bit address as addr, read lo to ptrlo, ptrhi to hi, 
			 * then returns ptrlo+ptrhi<<8
			 */
			lo = M[PC++];
			// The pointer's high byte is fetched from lo + 1 wrapped within the same page: a
			// pointer at 0x10FF takes its high byte from 0x1000, not 0x1100.
			hi = M[PC++];
			adr = WORD(lo, hi);
			ptrlo = GetLocation(adr);
			adr = WORD((byte)(lo + 1), hi);
			ptrhi = GetLocation(adr);


			return WORD(ptrlo, ptrhi);
		}

		/* Opcode handling codes */

		private void iADC(byte mem)
		{
			// Carry in as 0 or 1; shared by both modes.
			int c = fC ? 1 : 0;

			if (fD)
			{
				/* Decimal mode */
				int lo = (A & 0x0f) + (mem & 0x0f) + c;
				// Each BCD digit is summed separately. Example A = 0x19, mem = 0x28, C = 0: lo = 9
				// + 8 = 17, hi = 0x30.
				int hi = (A & 0xf0) + (mem & 0xf0);

				// Z comes from the plain binary sum before decimal adjustment: for the example,
				// (0x30 + 17) & 0xff = 0x41, so Z is clear.
				fZ = ((hi + lo) & 0xff) == 0;
				// A low digit above 9 is corrected by adding 6, with its carry moved into the high
				// digit: lo becomes 23 and hi 0x40 in the example.
				if (lo > 0x9)
				{
					lo += 6;
					hi += 0x10;
				}
				fN = (hi & 0x80) != 0;

				fV = (~(A ^ mem) & (A ^ hi) & 0x80) != 0;
				// A high digit above 9 is corrected by 0x60, which pushes the sum past 0xff and so
				// sets carry.
				if (hi > 0x90) hi += 0x60;
				fC = (hi & 0xff00) != 0;
				// Keeps one digit from each half: (23 & 0xf) = 7 and 0x40 give 0x47, the BCD
				// result of 19 + 28.
				A = (byte)((lo & 0xf) | (hi & 0xf0));
			}
			else
			{
				/* Integer mode */
				int s = A + mem + c;
				// Overflow when both operands share a sign and the result's sign differs: 0x50 +
				// 0x50 = 0xA0 sets V and leaves C clear.
				fV = ((~(A ^ mem) & (A ^ s) & 0x80) != 0);
				fC = ((s & 0x100) != 0);
				A = (byte)s;
				fN = ((A & 0x80) != 0);
				fZ = (A == 0);
			}
		}

		private void iAND(byte mem)
		{
			A &= mem;
			fN = ((A & 0x80) != 0);
			fZ = (A == 0);
		}

		private byte iASL(byte mem)
		{
			// The bit shifted out of position 7 becomes the carry; the ushort promotion is cut
			// back to a byte by the compound shift.
			fC = ((mem & (1 << 7)) != 0);
			mem <<= 1;
			fN = ((mem & 0x80) != 0);
			fZ = (mem == 0);
			return mem;
		}

		private void iBIT(byte mem)
		{
			// N and V copy bits 7 and 6 of memory directly; only Z depends on A.
			fN = ((mem & 0x80) != 0);
			fV = ((mem & 0x40) != 0);
			fZ = ((mem & A) == 0);
		}

		private void iBRK()
		{
			// BRK shares the IRQ vector and is told apart from an external IRQ only by the B flag
			// in the pushed status.
			interrupt(IRQ_VEC, false);
		}

		private void iCMP(byte mem)
		{
			// Unsigned compare: C is set when A >= mem. Example A = 0x10, mem = 0x20 gives C
			// clear, difference 0xF0 and N set.
			fC = A >= mem;
			byte tmp = (byte)(A - mem);
			fN = ((tmp & 0x80) != 0);/* N: Sign of result */
			fZ = (tmp == 0); /* Z: Result 0 */
		}

		private void iCPX(byte mem)
		{
			fC = X >= mem;
			byte tmp = (byte)(X - mem);
			fN = ((tmp & 0x80) != 0); /* N: Sign of result */
			fZ = (tmp == 0); /* Z: Result 0 */
		}

		private void iCPY(byte mem)
		{
			fC = Y >= mem;
			byte tmp = (byte)(Y - mem);
			fN = ((tmp & 0x80) != 0); /* N: Sign of result */
			fZ = (tmp == 0); /* Z: Result 0 */
		}

		private byte iDEC(byte mem)
		{
			mem -= 1;
			fN = ((mem & 0x80) != 0);
			fZ = (mem == 0);
			return mem;
		}

		private void iDEX()
		{
			X -= 1;
			fN = ((X & 0x80) != 0);
			fZ = (X == 0);
		}

		private void iDEY()
		{
			Y -= 1;
			fN = ((Y & 0x80) != 0);
			fZ = (Y == 0);
		}

		private void iEOR(byte mem)
		{
			A ^= mem;
			fN = ((A & 0x80) != 0);
			fZ = (A == 0);
		}

		private byte iINC(byte mem)
		{
			mem += 1;
			fN = ((mem & 0x80) != 0);
			fZ = (mem == 0);
			return mem;
		}

		private void iJSR(ushort ea)
		{
			// op20 has already moved PC past both operand bytes; stepping back one pushes the
			// address of the last JSR byte, which iRTS corrects with PC++.
			PC--;
			push(MSB(PC));
			push(LSB(PC));
			PC = ea;
		}

		private void iLDA(byte mem)
		{
			A = mem;
			fN = ((mem & 0x80) != 0);
			fZ = (mem == 0);
		}

		private void iLDX(byte mem)
		{
			X = mem;
			fN = ((X & 0x80) != 0);
			fZ = X == 0;
		}

		private void iLDY(byte mem)
		{
			Y = mem;
			fN = ((Y & 0x80) != 0);
			fZ = Y == 0;
		}

		private byte iLSR(byte mem)
		{
			// Bit 0 becomes the carry; a zero is shifted into bit 7, so N is always cleared.
			fC = (mem & 1) != 0;
			mem >>= 1;
			fN = (mem & 0x80) != 0;
			fZ = (mem == 0);
			return mem;
		}

		private void iORA(byte mem)
		{
			A |= mem;
			fN = ((A & 0x80) != 0);
			fZ = (A == 0);
		}

		private byte iROL(byte mem)
		{
			// The old carry is captured before being overwritten and fills bit 0.
			byte tmp = (byte)(fC ? 1 : 0);
			fC = (mem & 0x80) != 0;
			mem <<= 1;
			mem |= tmp;
			fN = ((mem & 0x80) != 0);
			fZ = (mem == 0);
			return mem;
		}

		private byte iROR(byte mem)
		{
			// The old carry fills bit 7 and bit 0 becomes the new carry.
			byte tmp = (byte)(fC ? 0x80 : 0);
			fC = (mem & 1) != 0;
			mem >>= 1;
			mem |= tmp;
			fN = ((mem & 0x80) != 0);
			fZ = (mem == 0);
			return mem;
		}

		private void iRTI()
		{
			// Pulls in the reverse of interrupt's push order: status first, then PC low and high.
			// Unlike iRTS, no +1 is added because interrupt pushed the exact resume address.
			P = pull();
			byte l = pull();
			byte h = pull();
			PC = (ushort)(l | (h << 8));
			fB = true;
		}

		private void iRTS()
		{
			// Pops the return address pushed by iJSR, which points one byte short of the next
			// instruction.
			byte l = pull();
			byte h = pull();
			PC = (ushort)(l | (h << 8));
			PC++;
		}

		private void iSBC(byte mem)
		{
			// c is the borrow, the inverse of the carry flag. t holds the binary difference used
			// for V and C in both modes.
			int c = fC ? 0 : 1;
			int t = A - mem - c;

			if (fD)
			{
				/* Decimal mode */
				int nib_l = (A & 0xf) - (mem & 0xf) - c;
				// Example A = 0x25, mem = 0x07, C = 1: nib_l = 5 - 7 = -2 and nib_h = 0x20.
				int nib_h = (A & 0xf0) - (mem & 0xf0);

				// A negative low digit has bit 4 set in two's complement; subtracting 6 and 1 from
				// the high part gives nib_l = -8 and nib_h = 0x1F, whose top digit is 0x10.
				if ((nib_l & 0x10) != 0)
				{
					nib_l -= 0x6;
					nib_h -= 0x1;
				}
				// Overflow when the operands differ in sign and the result's sign matches mem.
				fV = ((((A ^ mem) & 0x80) != 0) && (((t ^ mem) & 0x80) == 0));

				// A high part below zero is corrected by subtracting 0x60.
				if ((nib_h & 0x100) != 0)
				{
					nib_h -= 0x60;
				}
				// Keeps one digit from each half: (-8 & 0xf) = 8 and 0x10 give 0x18, the BCD
				// result of 25 - 7.
				A = (byte)((nib_l & 0xf) | (nib_h & 0xf0));
			}
			else
			{
				/* Integer mode */
				fV = ((((A ^ mem) & 0x80) != 0) && (((t ^ mem) & 0x80) == 0));
				A = (byte)t;
			}
			// For a negative t, bit 8 is set in two's complement, so C clears to signal a borrow.
			// Example: 0x10 - 0x20 = -16 leaves C clear.
			fC = (t & 0x100) == 0;
			fN = ((A & 0x80) != 0);
			fZ = (A == 0);
		}

		private void BRANCH(bool cond)
		{
			if (cond)
			{
				// The left operand is evaluated first, so PC++ has already stepped past the offset
				// byte when PC is added. With the opcode at 0x1000 and offset 0xFE (-2), the
				// target is 0x1002 - 2 = 0x1000.
				EA = (ushort)((sbyte)M[PC++] + PC);
				// A taken branch costs 3 cycles, or 4 when the target is on a different page than
				// the next instruction; a branch not taken costs 2.
				clock += ((PC >> 8) == (EA >> 8)) ? (ulong)3 : (ulong)4;
				PC = EA;
			}
			else
			{
				PC++;
				clock += 2;
			}
		}


#region /* Opcode handlers */
		/* ADC ZP */
		private void op65()
		{
			// Zero-page addresses lie below the I/O range, so M is indexed directly.
			EA = M[PC++];
			clock += 3;
			iADC(M[EA]);
		}

		/* ADC ZP,X */
		private void op75()
		{
			// The byte cast wraps the index inside page 0: 0xF0 + X = 0x20 gives 0x10.
			EA = (byte)(M[PC++] + X);
			clock += 4;
			iADC(M[EA]);
		}

		/* ADC (ZP,X) */
		private void op61()
		{
			// (ZP,X) has a fixed 6 cycles; no page-cross penalty applies.
			EA = aIDX(); clock += 6;

			iADC(GetLocation(EA));
		}

		/* ADC (ZP),Y */
		private void op71()
		{
			// 5 cycles plus 1 when adding Y to the pointer crosses a page.
			EA = aIDY(1); clock += 5;

			iADC(GetLocation(EA));
		}


		/* ADC ABS,Y */
		private void op79()
		{
			EA = aABY(1); clock += 4;

			iADC(GetLocation(EA));
		}

		/* ADC ABS */
		private void op6d()
		{
			// C# evaluates arguments left to right, so the first M[PC++] is the low operand byte,
			// as WORD expects.
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			iADC(GetLocation(EA));
		}

		/* ADC ABS,X */
		private void op7d()
		{
			EA = aABX(1); clock += 4;
			iADC(GetLocation(EA));
		}

		/* ADC IMM */
		private void op69()
		{
			// The operand is the byte right after the opcode, consumed by PC++.
			clock += 2;
			iADC(M[PC++]);
		}

		/* AND ZP */
		private void op25()
		{
			EA = M[PC++];
			clock += 3;
			iAND(M[EA]);
		}

		/* AND ZP,X */
		private void op35()
		{
			EA = (byte)(M[PC++] + X);
			clock += 4;
			iAND(GetLocation(EA));
		}

		/* AND (ZP,X) */
		private void op21()
		{
			EA = aIDX(); clock += 6;
			iAND(GetLocation(EA));
		}

		/* AND (ZP),Y */
		private void op31()
		{
			EA = aIDY(1); clock += 5;
			iAND(GetLocation(EA));
		}

		/* AND ABS */
		private void op2d()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			iAND(GetLocation(EA));
		}

		/* AND ABS,Y */
		private void op39()
		{
			EA = aABY(1); clock += 4;
			iAND(GetLocation(EA));
		}

		/* AND ABS,X */
		private void op3d()
		{
			EA = aABX(1); clock += 4;
			iAND(GetLocation(EA));
		}

		/* AND IMM */
		private void op29()
		{
			clock += 2;
			iAND(M[PC++]);
		}

		/* ASL ZP */
		private void op06()
		{
			EA = M[PC++];
			clock += 5;
			M[EA] = iASL(M[EA]);
		}

		/* ASL ZP,X */
		private void op16()
		{
			EA = (byte)(M[PC++] + X);
			clock += 6;
			M[EA] = iASL(GetLocation(EA));
		}

		/* ASL ABS */
		private void op0e()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 6;
			SetLocation(EA, iASL(GetLocation(EA)));
		}

		/* ASL ABS,X */
		private void op1e()
		{
			// Read-modify-write forms take a fixed 7 cycles, so no page-cross penalty is
			// requested.
			EA = aABX(0); clock += 7;
			SetLocation(EA, iASL(GetLocation(EA)));
		}

		/* ASL A */
		private void op0a()
		{
			clock += 2;
			A = iASL(A);
		}

		/* BIT ZP */
		private void op24()
		{
			EA = M[PC++];
			clock += 3;
			iBIT(GetLocation(EA));
		}

		/* BIT ABS */
		private void op2c()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			iBIT(GetLocation(EA));
		}

		/* BPL ZP */
		private void op10()
		{
			BRANCH(!fN);
		}

		/* BMI ZP */
		private void op30()
		{
			BRANCH(fN);
		}

		/* BVC ZP */
		private void op50()
		{
			BRANCH(!fV);
		}

		/* BVS ZP */
		private void op70()
		{
			BRANCH(fV);
		}

		/* BCC ZP */
		private void op90()
		{
			BRANCH(!fC);
		}

		/* BCS ZP */
		private void opb0()
		{
			BRANCH(fC);
		}

		/* BEQ ZP */
		private void opf0()
		{
			BRANCH(fZ);
		}

		/* BNE ZP */
		private void opd0()
		{
			// Same logic and cycle counts as BRANCH, written inline.
			if (!fZ)
			{
				EA = (ushort)((sbyte)M[PC++] + PC);
				clock += ((PC >> 8) == (EA >> 8)) ? (ulong)3 : (ulong)4;
				PC = EA;
			}
			else
			{
				PC++;
				clock += 2;
			}
		}

		/* BRK IMP */
		private void op00()
		{
			// BRK's full 7 cycles are charged here, because interrupt adds cycles only for
			// external interrupts.
			clock += 7;
			iBRK();
		}

		/* CLC IMP */
		private void op18()
		{
			clock += 2;
			fC = false;
		}

		/* CLD IMP */
		private void opd8()
		{
			clock += 2;
			fD = false;
		}

		/* CLI IMP */
		private void op58()
		{
			clock += 2;
			fI = false;
		}

		/* CLV IMP */
		private void opb8()
		{
			clock += 2;
			fV = false;
		}

		/* CMP ZP */
		private void opc5()
		{
			EA = M[PC++];
			clock += 3;
			iCMP(M[EA]);
		}

		/* CMP ZP,X */
		private void opd5()
		{
			EA = (byte)(M[PC++] + X);
			clock += 4;
			iCMP(M[EA]);
		}

		/* CMP (ZP,X) */
		private void opc1()
		{
			EA = aIDX(); clock += 6;
			iCMP(GetLocation(EA));
		}

		/* CMP (ZP),Y */
		private void opd1()
		{
			EA = aIDY(1); clock += 5;
			iCMP(GetLocation(EA));
		}

		/* CMP ABS */
		private void opcd()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			iCMP(GetLocation(EA));
		}

		/* CMP ABS,X */
		private void opdd()
		{
			EA = aABX(1); clock += 4;
			iCMP(GetLocation(EA));
		}

		/* CMP ABS,Y */
		private void opd9()
		{
			EA = aABY(1); clock += 4;
			iCMP(GetLocation(EA));
		}

		/* CMP IMM */
		private void opc9()
		{
			// Same flag rules as iCMP, written inline for the immediate operand.
			clock += 2;
			byte t, tmp;
			t = M[PC++];
			fC = A >= t;
			tmp = (byte)(A - t);
			fN = ((tmp & 0x80) != 0);/* N: Sign of result */
			fZ = (tmp == 0); /* Z: Result 0 */
		}

		/* CPX ZP */
		private void ope4()
		{
			EA = M[PC++];
			clock += 3;
			iCPX(M[EA]);
		}

		/* CPX ABS */
		private void opec()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			iCPX(GetLocation(EA));
		}

		/* CPX IMM */
		private void ope0()
		{
			clock += 2;
			iCPX(M[PC++]);
		}

		/* CPY ZP */
		private void opc4()
		{
			EA = M[PC++];
			clock += 3;
			iCPY(M[EA]);
		}

		/* CPY ABS */
		private void opcc()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			iCPY(GetLocation(EA));
		}

		/* CPY IMM */
		private void opc0()
		{
			clock += 2;
			iCPY(M[PC++]);
		}

		/* DEC ZP */
		private void opc6()
		{
			EA = M[PC++];
			clock += 5;
			M[EA] = iDEC(M[EA]);
		}

		/* DEC ZP,X */
		private void opd6()
		{
			EA = (byte)(M[PC++] + X);
			clock += 6;
			M[EA] = iDEC(M[EA]);
		}

		/* DEC ABS */
		private void opce()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 6;
			SetLocation(EA, iDEC(GetLocation(EA)));
		}

		/* DEC ABS,X */
		private void opde()
		{
			EA = aABX(0); clock += 7;
			SetLocation(EA, iDEC(GetLocation(EA)));
		}

		/* DEX IMM */
		private void opca()
		{
			// Same as iDEX, written inline.
			clock += 2;
			X -= 1;
			fN = ((X & 0x80) != 0);
			fZ = (X == 0);
		}

		/* DEY IMM */
		private void op88()
		{
			clock += 2;
			iDEY();
		}

		/* DEY IMM */
		private void op88x()
		{
			clock += 2;
			Y -= 1;
			fN = ((Y & 0x80) != 0);
			fZ = (Y == 0);
		}

		/* EOR ZP */
		private void op45()
		{
			EA = M[PC++];
			clock += 3;
			iEOR(M[EA]);
		}

		/* EOR ZP,X */
		private void op55()
		{
			EA = (byte)(M[PC++] + X);
			clock += 4;
			iEOR(M[EA]);
		}

		/* EOR (ZP,X) */
		private void op41()
		{
			EA = aIDX(); clock += 6;
			iEOR(GetLocation(EA));
		}

		/* EOR (ZP),Y */
		private void op51()
		{
			EA = aIDY(1); clock += 5; iEOR(GetLocation(EA));
		}

		/* EOR ABS */
		private void op4d()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			iEOR(GetLocation(EA));
		}

		/* EOR ABS,X */
		private void op5d()
		{
			EA = aABX(1); clock += 4;
			iEOR(GetLocation(EA));
		}

		/* EOR ABS,Y */
		private void op59()
		{
			EA = aABY(1); clock += 4;
			iEOR(GetLocation(EA));
		}

		/* EOR IMM */
		private void op49()
		{
			clock += 2;
			A ^= M[PC++];
			fN = ((A & 0x80) != 0);
			fZ = (A == 0);
		}

		/* INC ZP */
		private void ope6()
		{
			EA = M[PC++];
			clock += 5;
			M[EA] = iINC(M[EA]);
		}

		/* INC ZP,X */
		private void opf6()
		{
			EA = (byte)(M[PC++] + X);
			clock += 6;
			M[EA] = iINC(M[EA]);
		}

		/* INC ABS */
		private void opee()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 6;
			SetLocation(EA, iINC(GetLocation(EA)));
		}

		/* INC ABS,X */
		private void opfe()
		{
			EA = aABX(0); clock += 7;
			SetLocation(EA, iINC(GetLocation(EA)));
		}

		/* INX IMM */
		private void ope8()
		{
			clock += 2;
			X += 1;
			fN = ((X & 0x80) != 0);
			fZ = (X == 0);
		}

		/* INY IMM */
		private void opc8()
		{
			clock += 2;
			Y += 1;
			fN = ((Y & 0x80) != 0);
			fZ = (Y == 0);
		}

		/* LDA ZP */
		private void opa5()
		{
			EA = M[PC++];
			clock += 3;
			A = M[EA];
			fN = ((A & 0x80) != 0);
			fZ = (A == 0);
		}

		/* LDA ZP,X */
		private void opb5()
		{
			EA = (byte)(M[PC++] + X);
			clock += 4;
			iLDA(M[EA]);
		}

		/* LDA (ZP,X) */
		private void opa1()
		{
			EA = aIDX(); clock += 6;
			iLDA(GetLocation(EA));
		}

		/* LDA (ZP),Y */
		private void opb1()
		{
			byte t, u, v;
			t = M[PC++];
			u = M[t++];
			v = M[t];
			// Same penalty rule as aIDY, with the read routed by hand below.
			if ((u + Y) > 0xff) clock++;

			EA = (ushort)((u | (v << 8)) + Y);
			clock += 5;
			// Addresses 0x8000 through 0x8800 go to the I/O handler; GetLocation_Rest falls back
			// to M for any of them that is neither the tape nor a keyboard port.
			if (EA >= 0x8000 && EA <= 0x8800) A = GetLocation_Rest(EA);
			else A = M[EA];

			fN = ((A & 0x80) != 0);
			fZ = (A == 0);
		}

		/* LDA ABS */
		private void opad()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			iLDA(GetLocation(EA));
		}

		/* LDA ABS,X */
		private void opbd() /* register lookups */
		{
			byte u, v;
			u = M[PC++];
			v = M[PC++];
			// Inline ABS,X read with the page-cross cycle, read through GetLocation so keyboard
			// and tape addresses respond.
			if ((u + X) > 0xff) clock++;

			EA = (ushort)((u | (v << 8)) + X);

			clock += 4;
			A = GetLocation(EA);
			fN = ((A & 0x80) != 0);
			fZ = (A == 0);
		}

		/* LDA ABS,Y */
		private void opb9()
		{
			EA = aABY(1); clock += 4;
			iLDA(GetLocation(EA));
		}

		/* LDA IMM */
		private void opa9()
		{
			clock += 2;
			iLDA(M[PC++]);
		}

		/* LDX ZP */
		private void opa6()
		{
			EA = M[PC++];
			clock += 3;
			iLDX(M[EA]);
		}

		/* LDX ZP,Y */
		private void opb6()
		{
			EA = (byte)(M[PC++] + Y);
			clock += 4;
			iLDX(M[EA]);
		}

		/* LDX ABS */
		private void opae()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			iLDX(GetLocation(EA));
		}

		/* LDX ABS,Y */
		private void opbe()
		{
			EA = aABY(1); clock += 4;
			iLDX(GetLocation(EA));
		}

		/* LDX IMM */
		private void opa2()
		{
			clock += 2;
			iLDX(M[PC++]);
		}

		/* LDY ZP */
		private void opa4()
		{
			EA = M[PC++];
			clock += 3;
			iLDY(M[EA]);
		}

		/* LDY ZP,X */
		private void opb4()
		{
			EA = (byte)(M[PC++] + X);
			clock += 4;
			iLDY(M[EA]);
		}

		/* LDY ABS */
		private void opac()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			iLDY(GetLocation(EA));
		}

		/* LDY ABS,X */
		private void opbc()
		{
			EA = aABX(1); clock += 4;
			iLDY(GetLocation(EA));
		}

		/* LDY IMM */
		private void opa0()
		{
			clock += 2;
			Y = M[PC++];
			fN = ((Y & 0x80) != 0);
			fZ = (Y == 0);
		}

		/* LSR ZP */
		private void op46()
		{
			EA = M[PC++];
			clock += 5;
			M[EA] = iLSR(M[EA]);
		}

		/* LSR ZP,X */
		private void op56()
		{
			EA = (byte)(M[PC++] + X);
			clock += 6;
			M[EA] = iLSR(M[EA]);
		}

		/* LSR ABS */
		private void op4e()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 6;
			SetLocation(EA, iLSR(GetLocation(EA)));
		}

		/* LSR ABS,X */
		private void op5e()
		{
			EA = aABX(0); clock += 7;
			SetLocation(EA, iLSR(GetLocation(EA)));
		}

		/* LSR IMP */
		private void op4a()
		{
			clock += 2;
			A = iLSR(A);
		}

		/* JMP ABS */
		private void op4c()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 3;
			// No return address is pushed; control simply moves to the operand address.
			PC = EA;
		}

		/* JMP IND */
		private void op6c()
		{
			// Target taken through aIND, so it inherits the same-page pointer wrap.
			EA = aIND();
			clock += 5;
			PC = EA;
		}

		/* JSR ABS */
		private void op20()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 6;
			// 6 cycles, including the pushes done by iJSR.
			iJSR(EA);
		}

		/* NOP IMP */
		private void opea()
		{
			// Consumes only the opcode byte.
			clock += 2;
		}

		/* ORA ZP */
		private void op05()
		{
			EA = M[PC++];
			clock += 3;
			iORA(M[EA]);
		}

		/* ORA ZP,X */
		private void op15()
		{
			EA = (byte)(M[PC++] + X);
			clock += 4;
			iORA(M[EA]);
		}


		/* ORA (ZP,X) */
		private void op01()
		{
			EA = aIDX(); clock += 6;
			iORA(GetLocation(EA));
		}


		/* ORA (ZP),Y */
		private void op11()
		{
			EA = aIDY(1); clock += 5; iORA(GetLocation(EA));
		}

		/* ORA ABS */
		private void op0d()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			iORA(GetLocation(EA));
		}

		/* ORA ABS,X */
		private void op1d()
		{
			EA = aABX(1); clock += 4;
			iORA(GetLocation(EA));
		}

		/* ORA ABS,Y */
		private void op19()
		{
			EA = aABY(1); clock += 4;
			iORA(GetLocation(EA));
		}

		/* ORA IMM */
		private void op09()
		{
			clock += 2;
			A |= M[PC++];
			fN = ((A & 0x80) != 0);
			fZ = (A == 0);
		}

		/* PHA IMP */
		private void op48()
		{
			clock += 3;
			push(A);
		}

		/* PLA IMP */
		private void op68()
		{
			clock += 4;
			// Pulled value sets N and Z like any load.
			A = pull();
			fN = ((A & 0x80) != 0);
			fZ = (A == 0);
		}

		/* PHP */
		private void op08()
		{
			clock += 3;
			// Pushes P with bit 5 set and B as it stands.
			push(P);
		}

		/* PLP */
		private void op28()
		{
			clock += 4;
			// B is forced on after restoring, whatever bit 4 of the pulled byte was.
			P = pull();
			fB = true;
		}

		/* ROL ZP */
		private void op26()
		{
			EA = M[PC++];
			clock += 5;
			M[EA] = iROL(M[EA]);
		}

		/* ROL ZP,X */
		private void op36()
		{
			EA = (byte)(M[PC++] + X);
			clock += 6;
			M[EA] = iROL(M[EA]);
		}

		/* ROL ABS */
		private void op2e()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 6;
			SetLocation(EA, iROL(GetLocation(EA)));
		}

		/* ROL ABS,X */
		private void op3e()
		{
			EA = aABX(0); clock += 7;
			SetLocation(EA, iROL(GetLocation(EA)));
		}

		/* ROL IMP */
		private void op2a()
		{
			clock += 2;
			A = iROL(A);
		}

		/* ROR ZP */
		private void op66()
		{
			EA = M[PC++];
			clock += 5;
			M[EA] = iROR(M[EA]);
		}

		/* ROR ZP,X */
		private void op76()
		{
			EA = (byte)(M[PC++] + X);
			clock += 6;
			M[EA] = iROR(M[EA]);
		}

		/* ROR ABS */
		private void op6e()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 6;
			SetLocation(EA, iROR(GetLocation(EA)));
		}

		/* ROR ABS,X */
		private void op7e()
		{
			EA = aABX(0); clock += 7;
			SetLocation(EA, iROR(GetLocation(EA)));
		}

		/* ROR IMP */
		private void op6a()
		{
			clock += 2;
			A = iROR(A);
		}

		/* RTI IMP */
		private void op40()
		{
			clock += 6;
			iRTI();
		}

		/* RTS IMP */
		private void op60()
		{
			clock += 6;
			iRTS();
		}

		/* SBC ZP */
		private void ope5()
		{
			EA = M[PC++];
			clock += 3;
			iSBC(M[EA]);
		}

		/* SBC ZP,X */
		private void opf5()
		{
			EA = (byte)(M[PC++] + X);
			clock += 4;
			iSBC(M[EA]);
		}

		/* SBC (ZP,X) */
		private void ope1()
		{
			EA = aIDX(); clock += 6;
			iSBC(GetLocation(EA));
		}

		/* SBC (ZP),Y */
		private void opf1()
		{
			EA = aIDY(1); clock += 5;
			iSBC(GetLocation(EA));
		}

		/* SBC ABS */
		private void oped()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			iSBC(GetLocation(EA));
		}

		/* SBC ABS,X */
		private void opfd()
		{
			EA = aABX(1); clock += 4;
			iSBC(GetLocation(EA));
		}

		/* SBC ABS,Y */
		private void opf9()
		{
			EA = aABY(1); clock += 4;
			iSBC(GetLocation(EA));
		}

		/* SBC IMM */
		private void ope9()
		{
			clock += 2;
			iSBC(M[PC++]);
		}

		/* SEC IMP */
		private void op38()
		{
			clock += 2;
			fC = true;
		}

		/* SED IMP */
		private void opf8()
		{
			clock += 2;
			fD = true;
		}

		/* SEI IMP */
		private void op78()
		{
			clock += 2;
			fI = true;
		}

		/* STA ZP */
		private void op85()
		{
			EA = M[PC++];
			clock += 3;
			// Zero-page store writes M directly, so it never reaches the beeper or write
			// filtering.
			M[EA] = A;
		}

		/* STA ZP,X */
		private void op95()
		{
			EA = (byte)(M[PC++] + X);
			clock += 4;
			M[EA] = A;
		}

		/* STA (ZP,X) */
		private void op81()
		{
			EA = aIDX(); clock += 6;
			SetLocation(EA, A);
		}

		/* STA (ZP),Y */
		private void op91()
		{
			// Stores always take 6 cycles, so no page-cross penalty is requested.
			EA = aIDY(0); clock += 6;
			SetLocation(EA, A);
		}

		/* STA ABS */
		private void op8d()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			SetLocation(EA, A);
		}

		/* STA ABS,Y */
		private void op99()
		{
			EA = aABY(0); clock += 5;
			SetLocation(EA, A);
		}

		/* STA ABS,X */
		private void op9d()
		{
			EA = aABX(0); clock += 5;
			SetLocation(EA, A);
		}

		/* STX ZP */
		private void op86()
		{
			EA = M[PC++];
			clock += 3;
			M[EA] = X;
		}

		/* STX ZP,Y */
		private void op96()
		{
			EA = (byte)(M[PC++] + Y);
			clock += 4;
			M[EA] = X;
		}

		/* STX ABS */
		private void op8e()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			SetLocation(EA, X);
		}

		/* STY ZP */
		private void op84()
		{
			EA = M[PC++];
			clock += 3;
			M[EA] = Y;
		}

		/* STY ZP,X */
		private void op94()
		{
			EA = (byte)(M[PC++] + X);
			clock += 4;
			M[EA] = Y;
		}

		/* STY ABS */
		private void op8c()
		{
			EA = WORD(M[PC++], M[PC++]);
			clock += 4;
			SetLocation(EA, Y);
		}

		/* TAX IMP */
		private void opaa()
		{
			clock += 2;
			X = A;
			fN = ((X & 0x80) != 0);
			fZ = (X == 0);
		}

		/* TAY IMP */
		private void opa8()
		{
			clock += 2;
			Y = A;
			fN = ((Y & 0x80) != 0);
			fZ = (Y == 0);
		}

		/* TSX IMP */
		private void opba()
		{
			clock += 2;
			X = S;
			fN = ((X & 0x80) != 0);
			fZ = (X == 0);
		}

		/* TXA IMP */
		private void op8a()
		{
			clock += 2;
			A = X;
			fN = ((A & 0x80) != 0);
			fZ = (A == 0);
		}

		/* TXS IMP */
		private void op9a()
		{
			clock += 2;
			// TXS changes no flags, unlike the other transfers.
			S = X;
		}

		/* TYA IMP */
		private void op98()
		{
			clock += 2;
			A = Y;
			fN = ((A & 0x80) != 0);
			fZ = (A == 0);
		}

		/* Unimplemented opcodes */
		private void opNone()
		{
		}
#endregion

		#region /* Memory access stuff */
		/// <summary>
		/// Whole 64 KiB address space; the constructor fills it with 0xff.
		/// </summary>
		public byte[] M = new byte[65536];
		/// <summary>
		/// Key state indexed by key code 0–255; set true for a held key.
		/// </summary>
		public bool[] KeyPressed = new bool[256];
		public long[] kbdReadStamps = new long[256];
		/// <summary>
		/// Effective address scratch shared by handlers; it is rewritten by each instruction that
		/// uses it.
		/// </summary>
		private ushort EA;

		/// <summary>
		/// When false, AddWave returns early, so beeper writes neither add samples nor flip Beeper.
		/// </summary>
		public bool SoundEnabled = true;
		/// <summary>
		/// Sample buffer filled by AddWave with 0 or 127 per sample.
		/// </summary>
		public byte[] WaveBuf = new byte[4096];
		public int SoundVolumePerc = 100;

		/// <summary>
		/// Addresses that checkKeys treats as keyboard rows, written in decimal: 33790 is 0x83fe,
		/// 34813 is 0x87fd. An address must be in this list to reach the switch in checkKeys.
		/// </summary>
		private ushort[] KeyBoardPorts = {
				33790,
				33791,
				34302,
				34303,
				34558,
				34559,
				34686,
				34687,
				34750,
				34751,
				34782,
				34783,
				34810,
				34811,
				34806,
				34807,
				34798,
				34799,
				34812,
				34813
			};

#region /* Huge opcode call handler */
		private delegate void OpcodeHandler();
		/// <summary>
		/// Indexed by opcode byte; every slot is non-null once InstallOpcodes has run.
		/// </summary>
		private OpcodeHandler[] Opcodes = new OpcodeHandler[256];
		private void InstallOpcodes()
		{
			Opcodes[0x65] = op65;
			Opcodes[0x75] = op75;
			Opcodes[0x61] = op61;
			Opcodes[0x71] = op71;
			Opcodes[0x79] = op79;
			Opcodes[0x6d] = op6d;
			Opcodes[0x7d] = op7d;
			Opcodes[0x69] = op69;
			Opcodes[0x25] = op25;
			Opcodes[0x35] = op35;
			Opcodes[0x21] = op21;
			Opcodes[0x31] = op31;
			Opcodes[0x2d] = op2d;
			Opcodes[0x39] = op39;
			Opcodes[0x3d] = op3d;
			Opcodes[0x29] = op29;
			Opcodes[0x06] = op06;
			Opcodes[0x16] = op16;
			Opcodes[0x0e] = op0e;
			Opcodes[0x1e] = op1e;
			Opcodes[0x0a] = op0a;
			Opcodes[0x24] = op24;
			Opcodes[0x2c] = op2c;
			Opcodes[0x10] = op10;
			Opcodes[0x30] = op30;
			Opcodes[0x50] = op50;
			Opcodes[0x70] = op70;
			Opcodes[0x90] = op90;
			Opcodes[0xb0] = opb0;
			Opcodes[0xd0] = opd0;
			Opcodes[0xf0] = opf0;
			Opcodes[0x00] = op00;
			Opcodes[0x18] = op18;
			Opcodes[0xd8] = opd8;
			Opcodes[0x58] = op58;
			Opcodes[0xb8] = opb8;
			Opcodes[0xc5] = opc5;
			Opcodes[0xd5] = opd5;
			Opcodes[0xc1] = opc1;
			Opcodes[0xd1] = opd1;
			Opcodes[0xcd] = opcd;
			Opcodes[0xdd] = opdd;
			Opcodes[0xd9] = opd9;
			Opcodes[0xc9] = opc9;
			Opcodes[0xe4] = ope4;
			Opcodes[0xec] = opec;
			Opcodes[0xe0] = ope0;
			Opcodes[0xc4] = opc4;
			Opcodes[0xcc] = opcc;
			Opcodes[0xc0] = opc0;
			Opcodes[0xc6] = opc6;
			Opcodes[0xd6] = opd6;
			Opcodes[0xce] = opce;
			Opcodes[0xde] = opde;
			Opcodes[0xca] = opca;
			Opcodes[0x88] = op88;
			Opcodes[0x45] = op45;
			Opcodes[0x55] = op55;
			Opcodes[0x41] = op41;
			Opcodes[0x51] = op51;
			Opcodes[0x4d] = op4d;
			Opcodes[0x5d] = op5d;
			Opcodes[0x59] = op59;
			Opcodes[0x49] = op49;
			Opcodes[0xe6] = ope6;
			Opcodes[0xf6] = opf6;
			Opcodes[0xee] = opee;
			Opcodes[0xfe] = opfe;
			Opcodes[0xe8] = ope8;
			Opcodes[0xc8] = opc8;
			Opcodes[0xa5] = opa5;
			Opcodes[0xb5] = opb5;
			Opcodes[0xa1] = opa1;
			Opcodes[0xb1] = opb1;
			Opcodes[0xad] = opad;
			Opcodes[0xbd] = opbd;
			Opcodes[0xb9] = opb9;
			Opcodes[0xa9] = opa9;
			Opcodes[0xa6] = opa6;
			Opcodes[0xb6] = opb6;
			Opcodes[0xae] = opae;
			Opcodes[0xbe] = opbe;
			Opcodes[0xa2] = opa2;
			Opcodes[0xa4] = opa4;
			Opcodes[0xb4] = opb4;
			Opcodes[0xac] = opac;
			Opcodes[0xbc] = opbc;
			Opcodes[0xa0] = opa0;
			Opcodes[0x46] = op46;
			Opcodes[0x56] = op56;
			Opcodes[0x4e] = op4e;
			Opcodes[0x5e] = op5e;
			Opcodes[0x4a] = op4a;
			Opcodes[0x4c] = op4c;
			Opcodes[0x6c] = op6c;
			Opcodes[0x20] = op20;
			Opcodes[0xea] = opea;
			Opcodes[0x05] = op05;
			Opcodes[0x15] = op15;
			Opcodes[0x01] = op01;
			Opcodes[0x11] = op11;
			Opcodes[0x0d] = op0d;
			Opcodes[0x1d] = op1d;
			Opcodes[0x19] = op19;
			Opcodes[0x09] = op09;
			Opcodes[0x48] = op48;
			Opcodes[0x68] = op68;
			Opcodes[0x08] = op08;
			Opcodes[0x28] = op28;
			Opcodes[0x26] = op26;
			Opcodes[0x36] = op36;
			Opcodes[0x2e] = op2e;
			Opcodes[0x3e] = op3e;
			Opcodes[0x2a] = op2a;
			Opcodes[0x66] = op66;
			Opcodes[0x76] = op76;
			Opcodes[0x6e] = op6e;
			Opcodes[0x7e] = op7e;
			Opcodes[0x6a] = op6a;
			Opcodes[0x40] = op40;
			Opcodes[0x60] = op60;
			Opcodes[0xe5] = ope5;
			Opcodes[0xf5] = opf5;
			Opcodes[0xe1] = ope1;
			Opcodes[0xf1] = opf1;
			Opcodes[0xed] = oped;
			Opcodes[0xfd] = opfd;
			Opcodes[0xf9] = opf9;
			Opcodes[0xe9] = ope9;
			Opcodes[0x38] = op38;
			Opcodes[0xf8] = opf8;
			Opcodes[0x78] = op78;
			Opcodes[0x85] = op85;
			Opcodes[0x95] = op95;
			Opcodes[0x81] = op81;
			Opcodes[0x91] = op91;
			Opcodes[0x8d] = op8d;
			Opcodes[0x99] = op99;
			Opcodes[0x9d] = op9d;
			Opcodes[0x86] = op86;
			Opcodes[0x96] = op96;
			Opcodes[0x8e] = op8e;
			Opcodes[0x84] = op84;
			Opcodes[0x94] = op94;
			Opcodes[0x8c] = op8c;
			Opcodes[0xaa] = opaa;
			Opcodes[0xa8] = opa8;
			Opcodes[0xba] = opba;
			Opcodes[0x8a] = op8a;
			Opcodes[0x9a] = op9a;
			Opcodes[0x98] = op98;

			// Any opcode not assigned above runs opNone, which adds no cycles and consumes only
			// the opcode byte.
			for (int i = 0; i < Opcodes.Length; i++)
			{
				if (Opcodes[i] == null)
				{
					Opcodes[i] = opNone;
				}
			}
		}
#endregion

		/* The rest of the memory access */

		public void SetLocation(byte locationAddress, byte value)
		{
			// A byte address can only reach page 0, so it always writes M.
			M[locationAddress] = value;
		}

		public void SetLocation(ushort locationAddress, byte value)
		{
			// Everything below 0x8800 is plain memory, including the keyboard address range, since
			// the keyboard is only read.
			if (locationAddress < 0x8800) M[locationAddress] = value;
			else SetLocation_Rest(locationAddress, value);
		}

		public void SetLocation_Rest(ushort locationAddress, byte value)
		{
			// A write to 0x8800 toggles the beeper and ignores the value; 0x8801–0x9fff are
			// stored; writes at 0xa000 and above are dropped.
			if (locationAddress == 0x8800) AddWave();
			else if (locationAddress < 0xa000) M[locationAddress] = value;
		}

		/// <summary>
		/// Gets the value at a memory location.
		/// </summary>
		/// <param name="locationAddress">Location address.</param>
		/// <returns>Value at location</returns>
		public byte GetLocation(byte locationAddress)
		{
			// Page-0 read, always straight from M.
			return M[locationAddress];
		}

		public byte GetLocation(ushort locationAddress)
		{
			// Only 0x8000–0x87ff goes to the I/O handler; every other address reads M.
			if (!(locationAddress >= 0x8000 && locationAddress < 0x8800))
			{
				return M[locationAddress];
			}
			return GetLocation_Rest(locationAddress);
		}

		public byte GetLocation_Rest(ushort locationAddress)
		{
			// Each bit plays as a run of 0 reads, then a run of 0xff reads; the read that loads
			// the next bit itself returns 0.
			if (locationAddress == 0x87ff)
			{
				/* TAPE! */
				readingTape = true;
				// Low half of the current bit's pulse is served first.
				if (cntZ > 0)
				{
					cntZ--;
					return (0);
				}
				if (cntO > 0)
				{
					cntO--;
					return 0xff;
				}
				// With no tape, or once TapePos passes the end, every read returns 0.
				if (Tape != null && TapePos > 0 && TapePos < Tape.Length)
				{
					if ((Tape[TapePos] & Bit) != 0)
					{
						// A set bit gives runs of 48 reads each and a clear bit runs of 23, so
						// software tells them apart by run length.
						cntZ = cntO = 48;
					}
					else
					{
						cntZ = cntO = 23;
					}
					Bit <<= 1;
					// Bit is a byte, so shifting 128 left yields 0, which moves to the next tape
					// byte and restarts at bit 0.
					if (Bit == 0 || Bit > 128)
					{
						Bit = 1;
						TapePos++;
					}
				}
				return 0;
			}
			/* Keyboard I/O Operations */
			int res = checkKeys(locationAddress);
			// Addresses that are not keyboard ports read M.
			if (res < 0)
			{
				return M[locationAddress];
			}
			else
			{
				return (byte)res;
			}
		}

		public void AddWave()
		{
			int cnt;

			// While sound is off, Beeper does not toggle and lastWaveAdd is not updated.
			if (!SoundEnabled)
			{
				return;
			}
			// One sample per 90 clock ticks since the last write, plus one. Example: 900 ticks
			// give 1 + 10 = 11 samples.
			cnt = (int)(1 + (clock - lastWaveAdd) / 90);
			lastWaveAdd = clock;
			// The samples record the level that was held since the last write, before it is
			// flipped below.
			byte wave = 0;

			if (Beeper)
			{
				wave = 127;
			}

			// Stops at index WaveBuf.Length - 2, so at most 4095 samples are stored and extra ones
			// are dropped.
			while (cnt > 0 && WavePtr < WaveBuf.Length - 1)
			{
				WaveBuf[WavePtr++] = wave;
				cnt--;
			}
			Beeper = !Beeper;
		}

		/// <summary>
		/// Loads the bytes.
		/// </summary>
		/// <returns><c>true</c>, if bytes was loaded, <c>false</c> otherwise.</returns>
		/// <param name="source">Source.</param>
		/// <param name="srcOffset">Source offset.</param>
		/// <param name="destAddr">Destination address.</param>
		/// <param name="size">Size.</param>
		public bool LoadBytes(byte[] source, ushort srcOffset, ushort destAddr, ushort size)
		{
			// The sum is computed as int, so it cannot wrap. destAddr 0xF000 with size 0x1000
			// reaches exactly 0x10000 and is accepted; one byte more is rejected with nothing
			// copied.
			if (destAddr + size > 0x10000) return false;
			for (int i = 0; i < size; i++)
			{
				// Writes M directly, bypassing SetLocation, so memory at 0xa000 and above can be
				// filled here.
				M[i + destAddr] = source[i + srcOffset];
			}
			return true;
		}

		/// <summary>
		/// Initializes the tape player.
		/// </summary>
		/// <param name="source">Source.</param>
		public void LoadTape(byte[] source)
		{
			// Playback starts at byte offset 320 of the image, bit 0, with no pulse pending.
			TapePos = 320;
			Tape = source;
			cntZ = cntO = 0;
			Bit = 1;
		}

		private bool isPressed(byte code)
		{
			return KeyPressed[code];
		}

		private bool isPressed(char code)
		{
			// The char is used as an index into KeyPressed, so only codes below 256 are valid.
			return KeyPressed[code];
		}

		protected int checkKeys(ushort locationAddress)
		{
			// Returns -1 for an address that is not a keyboard port, otherwise the row's byte in
			// the range 0–255.
			if (!(locationAddress >= 0x8000 && locationAddress <= 0x8800))
			{
				return -1;
			}
			// Linear search through the 20 port addresses; the first match builds the row value.
			foreach (ushort val in KeyBoardPorts)
			{
				if (val == locationAddress)
				{
					// Lines are active low: each starts at 1 and is cleared when its key is held.
					byte bit_0 = 1;
					byte bit_1 = 1;
					byte bit_2 = 1;
					byte bit_3 = 1;
					switch (val)
					{
						case 0x87fc:
							// Numeric arguments are KeyPressed indices, and the trailing notes
							// name the keys.
							if (isPressed(21) /*SP*/) bit_3 = 0;
							if (isPressed(19) /*K2*/) bit_1 = 0;
							if (isPressed(20) /*K1*/) bit_2 = 0;
							if (isPressed(22) /*CR*/) bit_0 = 0;
							break;
						case 0x87fd:
							if (isPressed(28) /*-*/) bit_3 = 0;
							if (isPressed(29) /*0*/) bit_1 = 0;
							break;
						case 0x87fa:
							if (isPressed(131) /*CLFT*/) bit_3 = 0;
							if (isPressed(132) /*CDWN*/) bit_1 = 0;
							if (isPressed(133) /*CUP*/) bit_2 = 0;
							if (isPressed(134) /*CRGT*/) bit_0 = 0;
							break;
						case 0x87fb:
							if (isPressed(' ') /*F1*/) bit_3 = 0;
							if (isPressed(17) /*F2*/) bit_1 = 0;
							break;
						case 0x87f8:
						case 0x87f9:
							break;
						case 0x87f6:
							if (isPressed('R')) bit_3 = 0;
							if (isPressed('Z')) bit_1 = 0;
							if (isPressed('T')) bit_2 = 0;
							if (isPressed('6')) bit_0 = 0;
							break;
						case 0x87f7:
							if (isPressed('5')) bit_3 = 0;
							if (isPressed('4')) bit_1 = 0;
							break;
						case 0x87ee:
							if (isPressed('O')) bit_3 = 0;
							if (isPressed('I')) bit_1 = 0;
							if (isPressed('U')) bit_2 = 0;
							if (isPressed('7')) bit_0 = 0;
							break;
						case 0x87ef:
							if (isPressed('8')) bit_3 = 0;
							if (isPressed('9')) bit_1 = 0;
							break;
						case 0x87de:
							if (isPressed('E')) bit_3 = 0;
							if (isPressed('Q')) bit_1 = 0;
							if (isPressed('W')) bit_2 = 0;
							if (isPressed('1')) bit_0 = 0;
							break;
						case 0x87df:
							if (isPressed('2')) bit_3 = 0;
							if (isPressed('3')) bit_1 = 0;
							break;
						case 0x87be:
							if (isPressed('L')) bit_3 = 0;
							if (isPressed('J')) bit_1 = 0;
							if (isPressed('K')) bit_2 = 0;
							if (isPressed('M')) bit_0 = 0;
							break;
						case 0x87bf:
							if (isPressed(',')) bit_3 = 0;
							if (isPressed('.')) bit_1 = 0;
							break;
						case 0x877e:
							if (isPressed('D')) bit_3 = 0;
							if (isPressed('A')) bit_1 = 0;
							if (isPressed('S')) bit_2 = 0;
							if (isPressed('Y')) bit_0 = 0;
							break;
						case 0x877f:
							if (isPressed('X')) bit_3 = 0;
							if (isPressed('C')) bit_1 = 0;
							break;
						case 0x86fe:
							if (isPressed('F')) bit_3 = 0;
							if (isPressed('H')) bit_1 = 0;
							if (isPressed('G')) bit_2 = 0;
							if (isPressed('N')) bit_0 = 0;
							break;
						case 0x86ff:
							if (isPressed('B')) bit_3 = 0;
							if (isPressed('V')) bit_1 = 0;
							break;
						case 0x85fe:
							if (isPressed(';')) bit_3 = 0;
							if (isPressed('\'')) bit_1 = 0;
							if (isPressed('/')) bit_2 = 0;
							if (isPressed('`')) bit_0 = 0;
							break;
						case 0x85ff:
							if (isPressed(8) /*DEL*/) bit_3 = 0;
							if (isPressed('\\')) bit_1 = 0;
							break;
						case 0x83fe:
							if (isPressed('P')) bit_3 = 0;
							if (isPressed(']')) bit_1 = 0;
							if (isPressed('[')) bit_2 = 0;
							if (isPressed('=')) bit_0 = 0;
							break;
						case 0x83ff:
							if (isPressed('-')) bit_3 = 0;
							if (isPressed('0')) bit_1 = 0;
							break;
					}
					// Counted once per matched port read, whether or not any key is held.
					kbdReads++;
					// Bits 7–4 carry bit_0, bit_2, bit_1 and bit_3; the low nibble is always 0.
					// With only index 21 held at 0x87fc the result is 0xE0.
					return (byte)((bit_0 << 7) |
						(bit_2 << 6) |
						(bit_1 << 5) |
						(bit_3 << 4));
				}
			}
			// Reached for addresses from 0x8000 to 0x8800 that are not in KeyBoardPorts.
			return -1;
		}
		#endregion
	}
}
