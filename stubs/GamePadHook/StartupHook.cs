// Stand-in gamepad: there is no gamepad on these machines. This .NET startup hook, loaded into
// the game through DOTNET_STARTUP_HOOKS, waits until MonoGame has initialised SDL, attaches an
// SDL virtual game controller (PlayerIndex.One to the game) and plays the script named by
// GAMEPAD_SCRIPT, a file or a FIFO, one command a line:
//   press BUTTON [SECONDS]   hold a button down (0.1 s unless given), then release it
//   stick X Y                set the left stick, -1..1, Y up as in MonoGame
//   wait SECONDS             do nothing for a while
// BUTTON is one of A B X Y Back LeftStick RightStick LeftShoulder RightShoulder DPadUp DPadDown
// DPadLeft DPadRight. Blank lines and lines starting with # are skipped.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

public static class StartupHook
{
    const string Sdl = "libSDL2-2.0.so.0";

    // SDL's automatic mapping of a virtual game controller, in button order.
    static readonly string[] Buttons =
    {
        "A", "B", "X", "Y", "Back", "Guide", "Start", "LeftStick", "RightStick",
        "LeftShoulder", "RightShoulder", "DPadUp", "DPadDown", "DPadLeft", "DPadRight",
    };

    [DllImport("libc", EntryPoint = "dlopen")]
    static extern IntPtr DlOpen(string file, int mode);
    [DllImport(Sdl)]
    static extern uint SDL_WasInit(uint flags);
    [DllImport(Sdl)]
    static extern int SDL_JoystickAttachVirtual(int type, int axes, int buttons, int hats);
    [DllImport(Sdl)]
    static extern IntPtr SDL_JoystickOpen(int deviceIndex);
    [DllImport(Sdl)]
    static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
    [DllImport(Sdl)]
    static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);

    public static void Initialize()
    {
        string script = Environment.GetEnvironmentVariable("GAMEPAD_SCRIPT");
        if (string.IsNullOrEmpty(script))
        {
            return;
        }
        new Thread(() => Run(script)) { IsBackground = true }.Start();
    }

    static void Run(string script)
    {
        // RTLD_NOLOAD | RTLD_LAZY: only the SDL that MonoGame loaded, never a second copy.
        while (DlOpen(Sdl, 0x4 | 0x1) == IntPtr.Zero || (SDL_WasInit(0x2200) & 0x2200) != 0x2200)
        {
            Thread.Sleep(50);
        }
        IntPtr pad = SDL_JoystickOpen(SDL_JoystickAttachVirtual(1, 6, Buttons.Length, 0));

        bool reopen = true;
        while (reopen)
        {
            using (var stream = new FileStream(script, FileMode.Open, FileAccess.Read))
            using (var reader = new StreamReader(stream))
            {
                // A FIFO cannot seek: it is opened again for the next writer.
                reopen = !stream.CanSeek;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Play(pad, line.Trim());
                }
            }
        }
    }

    static void Play(IntPtr pad, string line)
    {
        string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (word.Length == 0 || word[0].StartsWith("#"))
        {
            return;
        }
        switch (word[0])
        {
            case "press":
                int button = Array.IndexOf(Buttons, word[1]);
                SDL_JoystickSetVirtualButton(pad, button, 1);
                Wait(word.Length > 2 ? word[2] : "0.1");
                SDL_JoystickSetVirtualButton(pad, button, 0);
                Wait("0.1");
                break;
            case "stick":
                SDL_JoystickSetVirtualAxis(pad, 0, Axis(word[1], 1));
                SDL_JoystickSetVirtualAxis(pad, 1, Axis(word[2], -1));
                break;
            case "wait":
                Wait(word[1]);
                break;
            default:
                Console.Error.WriteLine("gamepad stand-in: unknown command: " + line);
                break;
        }
    }

    static void Wait(string seconds)
    {
        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(seconds, CultureInfo.InvariantCulture)));
    }

    static short Axis(string value, int sign)
    {
        float v = Math.Clamp(sign * float.Parse(value, CultureInfo.InvariantCulture), -1f, 1f);
        return (short)Math.Round(v * 32767);
    }
}
