/*
 * Runs the built program end to end against scripted audio device lists and checks its console
 * output and its recording. Run builds a fresh HOME with a Documents folder and a devices file and
 * clears the control file. It then starts the program with PATH, AUDIO_DEVICES, HOME and DISPLAY
 * set, waits for an .avi to appear, and drops the control file to end the run. Each test passes
 * arguments and device lines, then inspects the returned output and recordings folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Each test starts the built program as the README does, with the stand-ins of stubs/ first on PATH,
// and a HOME of its own. All runs share the program's folder and its one Control.allavia, so the
// tests of this one class run one after another.
public class ProgramTests
{
    /// <summary>
    /// GetDefaultAudioEndpoint takes the first render line as the default output, and the audio
    /// line is the only capture device listed.
    /// </summary>
    const string Devices = "render Speakers (Realtek High Definition Audio)\naudio Microphone (Realtek High Definition Audio)\n";

    /// <summary>
    /// Four levels up from tests/bin/&lt;configuration&gt;/&lt;framework&gt;/ is the repository
    /// root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// Mirrors the test's build path under src, e.g. tests/bin/Debug/X becomes src/bin/Debug/X, so
    /// the program must be built with the same configuration and framework.
    /// </summary>
    static readonly string ProgramDir = Path.Combine(Root, "src",
        Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory));
    static readonly string ControlFile = Path.Combine(ProgramDir, "Control.allavia");
    /// <summary>
    /// The tests compare this same value against ffmpeg's "from" line, so the fallback must match
    /// what the program is given.
    /// </summary>
    static readonly string Display = Environment.GetEnvironmentVariable("DISPLAY") ?? ":99";

    // Runs the program; once ffmpeg has written the recording file (at least minBytes of it), creates
    // Control.allavia and asserts that the program then ends by itself.
    static (string Output, string Recordings) Run(string arguments, string devices, long minBytes = 0, bool stop = true)
    {
        string home = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        string recordings = Path.Combine(home, "Documents", "GrabacionesALLAVIA");
        File.WriteAllText(Path.Combine(home, "devices.txt"), devices);
        // Deleting it first means a file left by an earlier run cannot be what ends this one.
        File.Delete(ControlFile);

        var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(ProgramDir, "Program.dll")}\" {arguments}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // The colon is the Unix PATH separator, so the stubs folder is searched before the
        // system's ffmpeg.
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        info.Environment["AUDIO_DEVICES"] = Path.Combine(home, "devices.txt");
        info.Environment["HOME"] = home;
        info.Environment["DISPLAY"] = Display;

        using var program = Process.Start(info);
        // Reading asynchronously from the start keeps the output pipe drained while the loop below
        // waits, so the program cannot block on a full buffer.
        var output = program.StandardOutput.ReadToEndAsync();
        try
        {
            if (stop)
            {
                var deadline = DateTime.Now.AddSeconds(60);
                // Polls every 200 ms for up to 60 s; with the default minBytes of 0, a merely
                // created file already counts.
                while (!(Directory.Exists(recordings) && Array.Exists(Directory.GetFiles(recordings, "*.avi"), f => new FileInfo(f).Length >= minBytes)))
                {
                    Assert.True(DateTime.Now < deadline, "no recording");
                    Thread.Sleep(200);
                }
                File.WriteAllText(ControlFile, "");
            }
            // With stop false no control file is written, so the program must end on its own.
            Assert.True(program.WaitForExit(15000), "the program did not end");
            return (output.Result, recordings);
        }
        finally
        {
            // Kills the whole process tree when an assertion failed early, so no running program
            // is left holding the shared control file.
            if (!program.HasExited) program.Kill(true);
        }
    }

    [Fact]
    public void RecordsTheScreenUntilControlFileIsDropped()
    {
        // minBytes 1 waits until ffmpeg has written data, not just created the file.
        var (output, recordings) = Run("100 50", Devices, minBytes: 1);

        string file = Assert.Single(Directory.GetFiles(recordings, "ScreenRecording_*.avi"));
        Assert.Contains("Grabación finalizada. El archivo se encuentra en: " + file, output);
        // The arguments 100 50 become the capture offset after the display name.
        Assert.Contains($"from '{Display}+100,50'", output);
        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=codec_type,width,height:format=duration -of csv=p=0 \"{file}\"") { RedirectStandardOutput = true });
        string streams = probe.StandardOutput.ReadToEnd();
        probe.WaitForExit();
        // ffprobe prints codec_type,width,height for each stream, so this expects one 800x600
        // video stream.
        Assert.Contains("video,800,600", streams);
        Assert.Contains("audio", streams);
        Assert.DoesNotContain("N/A", streams); // ffmpeg closed the file, so it has a duration
    }

    [Fact]
    public void ChoosesTheCaptureDeviceMostLikeTheDefaultOutput()
    {
        // The default output is the USB speakers, so the expected choice is the microphone sharing
        // "(USB Audio Device)", while the video line must never be offered.
        var (output, _) = Run("0 0",
            "render Speakers (USB Audio Device)\n" +
            "video USB Video Device\n" +
            "audio Microphone (Realtek High Definition Audio)\n" +
            "audio Microphone (USB Audio Device)\n" +
            "audio Stereo Mix (Realtek High Definition Audio)\n");

        Assert.Contains("Dispositivo más similar: Microphone (USB Audio Device)\n", output);
        Assert.DoesNotContain("USB Video Device", output);
    }

    [Theory]
    [InlineData("")]
    [InlineData("diez 50")]
    public void RecordsAtTheOriginWithoutTwoNumericArguments(string arguments)
    {
        // Both empty and non-numeric arguments must print the error and still record at offset
        // 0,0.
        var (output, _) = Run(arguments, Devices);

        Assert.Contains("Error: Se requieren dos argumentos numéricos para CoordenadaX y CoordenadaY.", output);
        Assert.Contains($"from '{Display}+0,0'", output);
    }

    [Fact]
    public void ReportsFfmpegErrorWhenNoCaptureDeviceIsListed()
    {
        // No audio line exists, so the not-found message itself reaches ffmpeg as a device name
        // and ffmpeg fails; no recording appears, hence stop false.
        var (output, _) = Run("0 0", "render Speakers (Realtek High Definition Audio)\nvideo Integrated Webcam\n", stop: false);

        Assert.Contains("Dispositivo más similar: No se encontró un dispositivo similar.", output);
        Assert.Contains("Could not find audio only device with name [No se encontró un dispositivo similar.]", output);
        Assert.DoesNotContain("Grabación finalizada", output);
    }
}
