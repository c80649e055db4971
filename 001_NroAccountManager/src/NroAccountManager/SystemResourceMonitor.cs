using System;
using System.Diagnostics;
using Microsoft.VisualBasic.Devices;

namespace NroAccountManager
{
    /// <summary>
    /// Whole-machine CPU and RAM use, read on each Update. A figure that cannot be read is null.
    /// The CPU counter needs two samples, so the first Update leaves CpuPercent null.
    /// </summary>
    public sealed class SystemResourceMonitor
    {
        private PerformanceCounter cpu;

        public double? CpuPercent { get; private set; }
        public int? RamPercent { get; private set; }

        public void Update()
        {
            try
            {
                if (cpu == null)
                {
                    cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                    cpu.NextValue();
                }
                else
                {
                    CpuPercent = Math.Min(100, Math.Max(0, (double)cpu.NextValue()));
                }
            }
            catch (Exception)
            {
                CpuPercent = null;
            }
            try
            {
                ComputerInfo info = new ComputerInfo();
                ulong total = info.TotalPhysicalMemory;
                RamPercent = total == 0 ? (int?)null
                    : (int)Math.Round(100.0 * (total - info.AvailablePhysicalMemory) / total);
            }
            catch (Exception)
            {
                RamPercent = null;
            }
        }
    }
}
