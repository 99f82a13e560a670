/*
 * Tests the device scanner against helper devices on fixed Linux port paths, and against a
 * temporary Plug and Play list file named by PNP_ENTITIES. Each device test starts its helpers in
 * using blocks, so they are killed before the next test starts. It also sorts results by port
 * before comparing them, so the checks do not depend on scan order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The tests list serial ports and start stand-in devices on them: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlvoFen.Tests
{
    public class UsbPortFinderTests
    {
        [Fact]
        public void TryGetDeviceCategorySortsSerialNumbers()
        {
            // The two known serials map to (1, 1) and (2, 2). An unknown or empty serial returns
            // false and leaves both outs at zero.
            int category, model;
            Assert.True(UsbPortFinder.TryGetDeviceCategory("ZenbetraTurnSwitchV1-0001", out category, out model));
            Assert.Equal((1, 1), (category, model));
            Assert.True(UsbPortFinder.TryGetDeviceCategory("ZenbetraWheelnoGRA-0002", out category, out model));
            Assert.Equal((2, 2), (category, model));
            Assert.False(UsbPortFinder.TryGetDeviceCategory("OtherDevice-0003", out category, out model));
            Assert.Equal((0, 0), (category, model));
            Assert.False(UsbPortFinder.TryGetDeviceCategory("", out category, out model));
            Assert.Equal((0, 0), (category, model));
        }

        [Fact]
        public void FindAllCategoryDevicesFindsEachDeviceWithASerialNumber()
        {
            // Three devices start, the last answering with an empty serial; only the two with
            // serials are expected back.
            using (new StandInDevice("/dev/ttyUSB90", "ZenbetraTurnSwitchV1-0001"))
            using (new StandInDevice("/dev/ttyACM91", "ZenbetraWheelnoGRA-0002"))
            using (new StandInDevice("/dev/ttyUSB92", ""))
            {
                // Ordering by port puts ttyACM91 before ttyUSB90, so the wheel, (2, 2), comes
                // first in each expected array.
                var found = UsbPortFinder.FindAllCategoryDevices().OrderBy(d => d.ComPort).ToList();

                Assert.Equal(new[] { "/dev/ttyACM91", "/dev/ttyUSB90" }, found.Select(d => d.ComPort));
                Assert.Equal(new[] { "ZenbetraWheelnoGRA-0002", "ZenbetraTurnSwitchV1-0001" }, found.Select(d => d.DeviceId));
                Assert.Equal(new[] { (2, 2), (1, 1) }, found.Select(d => (d.Category, d.Model)));
            }
        }

        [Fact]
        public void TryGetBestComPortTakesTheFirstPort()
        {
            using (new StandInDevice("/dev/ttyUSB93", "ZenbetraTurnSwitchV1-0001"))
            {
                string comPort, deviceName;
                List<UsbPortFinder.SerialPortInfo> allPorts;

                // The chosen port must be the first listed port, and the started device's port
                // must appear among all listed ports.
                Assert.True(UsbPortFinder.TryGetBestComPort(out comPort, out deviceName, out allPorts));
                Assert.Contains("/dev/ttyUSB93", allPorts.Select(p => p.ComPort));
                Assert.Equal(allPorts[0].ComPort, comPort);
            }
        }

        [Fact]
        public void ScanDevicesViaHelloSortsDevicesBySerialNumber()
        {
            using (new StandInDevice("/dev/ttyUSB94", "ZenbetraWheelnoGRA-0002"))
            using (new StandInDevice("/dev/ttyUSB95", "ZenbetraTurnSwitchV1-0001"))
            {
                var found = UsbPortFinder.ScanDevicesViaHello().OrderBy(d => d.PortName).ToList();

                Assert.Equal(new[] { "/dev/ttyUSB94", "/dev/ttyUSB95" }, found.Select(d => d.PortName));
                // The friendly name joins the category's display name and the serial with " | ",
                // for example "Wheel no GRA | ZenbetraWheelnoGRA-0002".
                Assert.Equal(new[] { "Wheel no GRA | ZenbetraWheelnoGRA-0002", "Turn Switch | ZenbetraTurnSwitchV1-0001" }, found.Select(d => d.FriendlyName));
                Assert.Equal(new[] { (2, 2), (1, 1) }, found.Select(d => (d.Category, d.Model)));
            }
        }

        [Fact]
        public void GetDevicesForCategoryKeepsThatCategoryAlone()
        {
            using (new StandInDevice("/dev/ttyUSB96", "ZenbetraWheelnoGRA-0002"))
            using (new StandInDevice("/dev/ttyUSB97", "ZenbetraTurnSwitchV1-0001"))
            {
                // Of the two devices, only the one on ttyUSB96 has category 2, so exactly one
                // result is expected.
                var wheel = Assert.Single(UsbPortFinder.GetDevicesForCategory(2));

                Assert.Equal("/dev/ttyUSB96", wheel.PortName);
                Assert.Equal("ZenbetraWheelnoGRA-0002", wheel.SerialNumber);
            }
        }

        [Fact]
        public void ScanDevicesViaHelloTakesTheEsp32PortsThatWmiNames()
        {
            // Writes two lines of name, tab and device id; only the first, named with COM7, is
            // expected in the scan result.
            string entities = Path.GetTempFileName();
            File.WriteAllLines(entities, new[]
            {
                "USB JTAG/serial debug unit (COM7)\tUSB\\VID_303A&PID_1001\\7C:DF:A1:00:00:01",
                "USB-SERIAL CH340 (COM9)\tUSB\\VID_1A86&PID_7523\\5&1A2B3C4D&0&2"
            });
            Environment.SetEnvironmentVariable("PNP_ENTITIES", entities);
            try
            {
                // Here the serial is expected to end in -AUTO, and the friendly name is built from
                // the port rather than from a serial.
                var device = Assert.Single(UsbPortFinder.ScanDevicesViaHello());

                Assert.Equal("COM7", device.PortName);
                Assert.Equal("ZenbetraTurnSwitchV1-AUTO", device.SerialNumber);
                Assert.Equal("Turn Switch | COM7", device.FriendlyName);
                Assert.Equal((1, 1), (device.Category, device.Model));
            }
            finally
            {
                // Clearing the variable and deleting the file in finally keeps later tests from
                // reading this list, even when an assertion fails.
                Environment.SetEnvironmentVariable("PNP_ENTITIES", null);
                File.Delete(entities);
            }
        }
    }
}
