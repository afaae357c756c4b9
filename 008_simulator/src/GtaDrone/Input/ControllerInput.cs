/*
 * Turns DualSense HID reports or XInput pad state into ControllerFrame values and maps them to
 * flight-stick commands. WindowsController runs a background task that scans raw input devices,
 * reads the first matching DualSense and publishes each parsed report into a shared frame field.
 * Read returns that frame while it is at most 500 ms old and otherwise polls the XInput slots. Two
 * pieces of state cross threads: the frame goes through Volatile reads and writes, and the open
 * stream is guarded by a lock. Mode2 then applies the deadzone to each axis.
 */
namespace GtaDrone.Input;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

public sealed class ControllerFrame {
    public float LeftX, LeftY, RightX, RightY;
    public ControllerButtons Buttons;
    public string Source;
    public long Timestamp;
}

public struct FlightStickInput {
    public float Forward, Right, Down, Yaw;
    public bool Moving { get { return Forward != 0f || Right != 0f || Down != 0f || Yaw != 0f; } }
}

public static class ControllerInput {
    /// <summary>
    /// Clamps the value to [-1, 1], returns 0 inside the deadzone and rescales the rest so the
    /// output still runs from 0 at the deadzone edge to 1 at full deflection. With deadzone 0.12,
    /// an input of 0.56 gives (0.56 - 0.12) / 0.88 = 0.5, and -1 stays -1.
    /// </summary>
    public static float Axis(float value, float deadzone) {
        value = Math.Max(-1f, Math.Min(1f, value));
        return Math.Abs(value) <= deadzone ? 0f : Math.Sign(value) * ((Math.Abs(value) - deadzone) / (1f - deadzone));
    }

    /// <summary>
    /// A null frame yields all-zero input, so having no controller reads as no stick movement.
    /// Forward takes RightY with its sign reversed.
    /// </summary>
    public static FlightStickInput Mode2(ControllerFrame frame, float deadzone) {
        if (frame == null) {
            return new FlightStickInput();
        }
        // Right stick left/right is aileron; up/down is elevator.
        // Left stick up/down is collective; left/right rotates around heading.
        return new FlightStickInput {
            Forward = -Axis(frame.RightY, deadzone),
            Right = Axis(frame.RightX, deadzone),
            Down = Axis(frame.LeftY, deadzone),
            Yaw = Axis(frame.LeftX, deadzone)
        };
    }

    /// <summary>
    /// Maps a byte centred on 128 onto [-1, 1], using a separate divisor for each half so that both
    /// ends are reached exactly: 0 gives -1, 64 gives -0.5, 128 gives 0 and 255 gives 1.
    /// </summary>
    private static float HidAxis(byte value) {
        return value < 128 ? (value - 128) / 128f : (value - 128) / 127f;
    }

    /// <summary>
    /// Needs at least 10 bytes and a count that fits the buffer. The first byte picks the layout.
    /// Report 0x31 with 12 or more bytes has its sticks from byte 2 and buttons at byte 9, and is
    /// always labelled Bluetooth. Report 0x01 has its sticks from byte 1 and buttons at byte 5 when
    /// the caller passes Bluetooth, or byte 8 otherwise. Any other first byte returns false with a
    /// null frame. Only the upper four bits of the button byte are used.
    /// </summary>
    public static bool TryDualSense(byte[] report, int count, bool bluetooth, long timestamp, out ControllerFrame frame) {
        frame = null;
        if (report == null || count > report.Length || count < 10) {
            return false;
        }
        int offset;
        int buttonOffset;
        if (report[0] == 0x31 && count >= 12) {
            offset = 2;
            buttonOffset = offset + 7;
            bluetooth = true;
        } else if (report[0] == 0x01) {
            offset = 1;
            buttonOffset = bluetooth ? offset + 4 : offset + 7;
        } else {
            return false;
        }
        byte actions = report[buttonOffset];
        frame = new ControllerFrame {
            LeftX = HidAxis(report[offset]),
            LeftY = HidAxis(report[offset + 1]),
            RightX = HidAxis(report[offset + 2]),
            RightY = HidAxis(report[offset + 3]),
            Buttons = ((actions & 0x20) != 0 ? ControllerButtons.Takeoff : ControllerButtons.None) | ((actions & 0x40) != 0 ? ControllerButtons.Land : ControllerButtons.None) | ((actions & 0x10) != 0 ? ControllerButtons.Hover : ControllerButtons.None) | ((actions & 0x80) != 0 ? ControllerButtons.Camera : ControllerButtons.None),
            Source = bluetooth ? "DualSense Bluetooth" : "DualSense USB",
            Timestamp = timestamp
        };
        return true;
    }

    /// <summary>
    /// A frame is fresh for 500 ticks after its timestamp. When the masked tick count wraps back to
    /// zero, now falls below the stored timestamp, and the frame counts as stale rather than
    /// getting a negative age.
    /// </summary>
    public static bool Fresh(ControllerFrame frame, long now) {
        return frame != null && now >= frame.Timestamp && now - frame.Timestamp <= 500;
    }
}

public sealed class WindowsController : IDisposable {
    [StructLayout(LayoutKind.Sequential)]
    private struct RawDevice { public IntPtr Handle; public uint Type; }

    [StructLayout(LayoutKind.Sequential)]
    private struct HidAttributes { public int Size; public ushort VendorId; public ushort ProductId; public ushort Version; }
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct HidCaps { public ushort Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength; }
    [StructLayout(LayoutKind.Sequential)]
    private struct XGamepad { public ushort Buttons; public byte LeftTrigger; public byte RightTrigger; public short LeftX, LeftY, RightX, RightY; }
    [StructLayout(LayoutKind.Sequential)]
    private struct XState { public uint Packet; public XGamepad Gamepad; }

    [DllImport("user32.dll")]
    private static extern uint GetRawInputDeviceList([Out] RawDevice[] devices, ref uint count, uint stride);
    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW", CharSet = CharSet.Unicode)]
    private static extern uint GetRawInputDeviceInfo(IntPtr device, uint command, StringBuilder data, ref uint size);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("hid.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_GetAttributes(SafeFileHandle handle, ref HidAttributes attributes);
    [DllImport("hid.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_GetPreparsedData(SafeFileHandle handle, out IntPtr data);
    [DllImport("hid.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_FreePreparsedData(IntPtr data);
    [DllImport("hid.dll")]
    private static extern int HidP_GetCaps(IntPtr data, out HidCaps caps);
    [DllImport("hid.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_GetFeature(SafeFileHandle handle, [In, Out] byte[] report, int length);
    [DllImport("xinput1_4.dll")]
    private static extern uint XInputGetState(uint index, out XState state);

    /// <summary>
    /// False only after the reader task has faulted, meaning an exception other than the four that
    /// ReadDualSense catches escaped it. A disabled controller has no worker and counts as healthy.
    /// </summary>
    public bool ReaderHealthy { get { return worker == null || !worker.IsFaulted; } }

    private FileStream activeStream;
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    private readonly Task worker;
    private readonly object gate = new object();
    private ControllerFrame hidFrame;
    /// <summary>
    /// Once set, Read skips XInput for the rest of this object's life and returns null whenever no
    /// HID frame is fresh.
    /// </summary>
    private bool xinputMissing;

    public WindowsController(bool enabled) {
        if (enabled) {
            worker = Task.Run(ReadDualSense);
        }
    }

    public ControllerFrame Read() {
        ControllerFrame current = Volatile.Read(ref hidFrame);
        // Masking off the sign bit keeps the tick value non-negative, matching the timestamps the
        // reader stores.
        if (ControllerInput.Fresh(current, Environment.TickCount & int.MaxValue)) {
            return current;
        }
        if (xinputMissing || stop.IsCancellationRequested || worker == null) {
            return null;
        }
        try {
            for (uint index = 0; index < 4; index++) {
                XState state;
                if (XInputGetState(index, out state) == 0) {
                    XGamepad g = state.Gamepad;
                    // The first of the four slots that returns zero is used, and later pads are
                    // not read. The Y axes are negated, so the frame's Y sign is the reverse of
                    // the XInput value. The four high bits of the button mask supply the same four
                    // actions as the DualSense path.
                    return new ControllerFrame {
                        LeftX = Stick(g.LeftX), LeftY = -Stick(g.LeftY), RightX = Stick(g.RightX), RightY = -Stick(g.RightY),
                        Buttons = ((g.Buttons & 0x1000) != 0 ? ControllerButtons.Takeoff : ControllerButtons.None) | ((g.Buttons & 0x2000) != 0 ? ControllerButtons.Land : ControllerButtons.None) | ((g.Buttons & 0x4000) != 0 ? ControllerButtons.Hover : ControllerButtons.None) | ((g.Buttons & 0x8000) != 0 ? ControllerButtons.Camera : ControllerButtons.None),
                        Source = "XInput / Steam Input", Timestamp = Environment.TickCount & int.MaxValue
                    };
                }
            }
        } catch (DllNotFoundException) {
            xinputMissing = true;
        } catch (EntryPointNotFoundException) {
            xinputMissing = true;
        }
        return null;
    }

    private static float Stick(short value) { return value < 0 ? value / 32768f : value / 32767f; }

    /// <summary>
    /// Each pass walks every raw input device path and skips any path that fails to open or is not
    /// a matching gamepad collection. It reads the first match until a zero-length read, then moves
    /// on to the next path. Any of the caught exceptions ends the whole pass, not just the current
    /// device. After each pass the stream and frame are cleared and the task waits 1.5 s before
    /// rescanning. It exits when cancellation interrupts that wait.
    /// </summary>
    private async Task ReadDualSense() {
        while (!stop.IsCancellationRequested) {
            try {
                foreach (string path in DevicePaths()) {
                    if (stop.IsCancellationRequested) {
                        return;
                    }
                    using (SafeFileHandle handle = CreateFile(path, 0x80000000, 3, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero)) {
                        HidCaps caps;
                        if (handle.IsInvalid || !IsDualSense(handle) || !Capabilities(handle, out caps)
                            || caps.UsagePage != 0x0001 || caps.Usage != 0x0005
                            || caps.InputReportByteLength < 10 || caps.InputReportByteLength > 512) {
                            continue;
                        }
                        using (FileStream stream = new FileStream(handle, FileAccess.Read, caps.InputReportByteLength, true)) {
                            // The stream is published under gate, after a fresh cancellation
                            // check. If Dispose has already run, the stream is never published and
                            // the using block closes it, so Dispose cannot miss a stream that is
                            // still open.
                            lock (gate) {
                                if (stop.IsCancellationRequested) {
                                    return;
                                }
                                activeStream = stream;
                            }
                            bool bluetooth = caps.InputReportByteLength > 64;
                            if (bluetooth) {
                                byte[] calibration = new byte[Math.Max(41, Math.Min(512, (int)caps.FeatureReportByteLength))];
                                calibration[0] = 0x05;
                                HidD_GetFeature(handle, calibration, calibration.Length);
                            }
                            byte[] buffer = new byte[caps.InputReportByteLength];
                            while (!stop.IsCancellationRequested) {
                                int count = await stream.ReadAsync(buffer, 0, buffer.Length, stop.Token).ConfigureAwait(false);
                                if (count == 0) {
                                    break;
                                }
                                ControllerFrame frame;
                                if (ControllerInput.TryDualSense(buffer, count, bluetooth, Environment.TickCount & int.MaxValue, out frame)) {
                                    Volatile.Write(ref hidFrame, frame);
                                }
                            }
                        }
                    }
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            } catch (ObjectDisposedException) {
            } catch (OperationCanceledException) {
            } finally {
                // Clearing the frame makes Read fall back to XInput as soon as the device is lost,
                // instead of serving the last frame until it ages out.
                lock (gate) { activeStream = null; }
                Volatile.Write(ref hidFrame, null);
            }
            try {
                await Task.Delay(1500, stop.Token).ConfigureAwait(false);
            } catch (OperationCanceledException) {
                break;
            }
        }
    }

    /// <summary>
    /// Uses a two-call pattern. A first call with a null array returns the device count, which must
    /// be 1 to 1024, and a second call fills the array. Only entries of type 2 are kept. For each
    /// one, the name query is likewise asked first for its required size (1 to 4096) and then for
    /// the string, which is yielded as a path. Entries whose query fails are skipped.
    /// </summary>
    private static IEnumerable<string> DevicePaths() {
        uint count = 0;
        uint size = (uint)Marshal.SizeOf(typeof(RawDevice));
        if (GetRawInputDeviceList(null, ref count, size) == uint.MaxValue || count == 0 || count > 1024) {
            yield break;
        }
        RawDevice[] devices = new RawDevice[count];
        uint found = GetRawInputDeviceList(devices, ref count, size);
        if (found == uint.MaxValue) {
            yield break;
        }
        for (int index = 0; index < found; index++) {
            if (devices[index].Type != 2) {
                continue;
            }
            uint required = 0;
            GetRawInputDeviceInfo(devices[index].Handle, 0x20000007, null, ref required);
            if (required == 0 || required > 4096) {
                continue;
            }
            StringBuilder name = new StringBuilder((int)required);
            if (GetRawInputDeviceInfo(devices[index].Handle, 0x20000007, name, ref required) != uint.MaxValue) {
                yield return name.ToString();
            }
        }
    }

    private static bool IsDualSense(SafeFileHandle handle) {
        HidAttributes attributes = new HidAttributes { Size = Marshal.SizeOf(typeof(HidAttributes)) };
        return HidD_GetAttributes(handle, ref attributes)
            && attributes.VendorId == 0x054C
            && (attributes.ProductId == 0x0CE6 || attributes.ProductId == 0x0DF2);
    }

    /// <summary>
    /// The preparsed data is freed in finally whether or not HidP_GetCaps succeeds. Only the single
    /// status value compared here counts as success, so callers must check the result before
    /// reading caps.
    /// </summary>
    private static bool Capabilities(SafeFileHandle handle, out HidCaps caps) {
        caps = new HidCaps();
        IntPtr data;
        if (!HidD_GetPreparsedData(handle, out data)) {
            return false;
        }
        try {
            return HidP_GetCaps(data, out caps) == 1114112;
        } finally {
            HidD_FreePreparsedData(data);
        }
    }

    /// <summary>
    /// Cancels first, so the reader's lock-guarded check refuses to publish any new stream. It then
    /// closes the current stream under the same lock, which breaks a pending read. It does not wait
    /// for the reader task to end.
    /// </summary>
    public void Dispose() {
        stop.Cancel();
        lock (gate) {
            if (activeStream != null) {
                activeStream.Dispose();
                activeStream = null;
            }
        }
        Volatile.Write(ref hidFrame, null);
    }
}
