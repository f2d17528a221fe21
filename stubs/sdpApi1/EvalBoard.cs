// Stand-in for the evaluation board behind the controller board: one 32-bit register file per
// process, reached over SPI (SDP-S) or the FPGA's FMC bridge (SDP-H1). Every register reads back
// what was last written, except status 0x04, which follows the tasks written to control 0x00.
using System.Collections.Generic;

namespace sdpApi1.Misc
{
    public static class EvalBoard
    {
        const uint Calibrated = 0x01, Generating = 0x02, Ready = 0x04, Done = 0x08, Valid = 0x70000;

        static uint status = Ready;
        static readonly Dictionary<uint, uint> registers = new Dictionary<uint, uint>
        {
            { 0x08, 0x00010203 },
            { 0x0C, 0x1001 },
            { 0x190, 16 },
        };
        // Saved profiles by id; key 0x04 of a bank holds its calibrated bit.
        static readonly Dictionary<uint, Dictionary<uint, uint>> banks = new Dictionary<uint, Dictionary<uint, uint>>();

        public static uint Read(uint address)
        {
            lock (registers)
            {
                if (address == 0x04)
                {
                    return status | Valid;
                }
                registers.TryGetValue(address, out uint value);
                return value;
            }
        }

        public static void Write(uint address, uint value)
        {
            lock (registers)
            {
                if (address == 0x04)
                {
                    return;
                }
                registers[address] = value;
                if (address == 0x254)
                {
                    registers[0x244] = 0x06;   // samples validated and loaded
                }
                else if (address == 0x00)
                {
                    RunTask(value);
                }
            }
        }

        static void RunTask(uint control)
        {
            if ((control & 1) == 0)
            {
                status = (status & ~Generating) | Ready | Done;
                return;
            }
            registers.TryGetValue(0x68, out uint id);
            switch ((control >> 8) & 0xFF)
            {
                case 0:
                    status = (status & ~Generating) | Ready;
                    if (control == 0x03)
                    {
                        status &= ~Calibrated;
                    }
                    break;
                case 1:
                    if (banks.TryGetValue(id, out var bank))
                    {
                        foreach (var register in bank)
                        {
                            if (register.Key != 0x00 && register.Key != 0x04 && register.Key != 0x68)
                            {
                                registers[register.Key] = register.Value;
                            }
                        }
                        status = (status & ~Calibrated) | bank[0x04] | Ready | Done;
                    }
                    else
                    {
                        status = (status | Ready) & ~Done;
                    }
                    break;
                case 2:
                    banks[id] = new Dictionary<uint, uint>(registers) { [0x04] = status & Calibrated };
                    status |= Ready | Done;
                    break;
                case 3:
                    status |= Ready | Calibrated;
                    break;
                case 4:
                    registers.TryGetValue(0x4C, out uint cycles);
                    status &= ~Ready;
                    status = cycles == 0xFFFFFFFF ? status | Generating : status & ~Generating;
                    break;
                case 0x0B:
                    status |= Generating;
                    break;
            }
        }
    }
}
