/*
 * Records an 800x600 area of the desktop, with audio, into an AVI file in a recordings folder
 * under the user's Documents by running ffmpeg, and stops when a control file appears. Main works
 * out the screen offset and audio device, then blocks until ffmpeg exits. The audio device is
 * chosen by listing DirectShow audio devices through ffplay and matching them by word overlap
 * against the NAudio default output device's name. A background thread polls for Control.allavia
 * and arms a one-shot timer that sends "q" to ffmpeg. The static process and outputFileName fields
 * are the state shared between Main and that timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using NAudio.CoreAudioApi;

class Program
{
    /// <summary>
    /// Read by the polling thread when the stop timer is armed, so it only refers to ffmpeg once
    /// Main has assigned it.
    /// </summary>
    private static System.Diagnostics.Process process; // Variable para almacenar el proceso
    private static string outputFileName;
    private static System.Threading.Timer timer; // Mantiene vivo el temporizador de parada hasta que se dispare

    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, [System.Runtime.InteropServices.Out] System.Text.StringBuilder pszPath);


    static void Main(string[] args)
    {
        int CoordenadaX = 0;
        int CoordenadaY = 0;

        System.Console.WriteLine("Argumentos recibidos:");
        foreach (string arg in args)
        {
            System.Console.WriteLine(arg);
        }
        // If args[0] fails to parse, args[1] is never tried and both offsets stay 0; if only
        // args[1] fails, TryParse leaves CoordenadaY at 0. Either way the error is printed and
        // recording still goes ahead.
        if (args.Length >= 2 && int.TryParse(args[0], out CoordenadaX) && int.TryParse(args[1], out CoordenadaY))
        {
        }
        else
        {
            System.Console.WriteLine("Error: Se requieren dos argumentos numéricos para CoordenadaX y CoordenadaY.");
        }
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        Console.WriteLine("Iniciando?¿...");
        EscribirRutaDocumentos();

        // The recordings folder is built from this path; the shell lookup just above is only
        // printed.
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); // Obtiene la carpeta "Documentos" del usuario

        // Crea un nuevo hilo para el servidor
        Thread serverThread = new Thread(ServerThread);
        serverThread.IsBackground = true;
        serverThread.Start();

        // Define el nombre de la carpeta donde se guardarán las grabaciones
        string recordingsFolder = System.IO.Path.Combine(documents, "GrabacionesALLAVIA");

        // Crea la carpeta si no existe
        if (!System.IO.Directory.Exists(recordingsFolder))
        {
            // A failure here is only reported, and execution carries on to build the output path
            // regardless.
            try
            {
                System.IO.Directory.CreateDirectory(recordingsFolder);
                Console.WriteLine("Carpeta creada correctamente.");
            }
            catch (Exception e)
            {
                Console.WriteLine("Error al crear la carpeta: " + e.Message);
            }
        }
        else
        {
            Console.WriteLine("La carpeta ya existe.");
        }


        // The yyyyMMddHHmmss stamp gives a 14-digit suffix, so names are unique per second and
        // sort by start time.
        outputFileName = System.IO.Path.Combine(recordingsFolder, $"ScreenRecording_{DateTime.Now.ToString("yyyyMMddHHmmss")}.avi");

        // Obtener el dispositivo de audio predeterminado usando NAudio
        string defaultAudioDevice = GetDefaultAudioDevice();
        Console.WriteLine("Default Audio Device (NAudio): " + defaultAudioDevice);

        // Listar los dispositivos de audio disponibles
        string audioDevices = ListAudioDevices();
        Console.WriteLine("Audio Devices List (ffplay):\n" + audioDevices);

        // Comparar y obtener el dispositivo más similar
        string similarDevice = FindMostSimilarDevice(defaultAudioDevice, audioDevices);
        Console.WriteLine("Dispositivo más similar: " + similarDevice);

        string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string coordenadasFilePath = System.IO.Path.Combine(currentDirectory, "coordenadas.cnt");

        // Crea un nuevo proceso para el comando ffmpeg
        System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "ffmpeg.exe",
            Arguments = $"-f gdigrab -framerate 30 -video_size 800x600 -offset_x {CoordenadaX} -offset_y {CoordenadaY} -i desktop -f dshow -i audio=\"{similarDevice.Replace("\"", "")}\" -c:v libx264 -preset ultrafast -crf 2 -pix_fmt yuv420p -c:a aac -b:a 192k \"{outputFileName}\"",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };


        // ffmpeg captures the 800x600 area whose top-left corner is at the parsed offsets, plus
        // the matched audio device. Quotes are removed from the device name so it stays inside the
        // quoted audio= value. Standard input is redirected so StopRecording can send "q" to it.
        process = new System.Diagnostics.Process { StartInfo = startInfo };

        Console.WriteLine("Iniciando la grabación...");

        try
        {
            process.Start();
            // Standard error is read in the background while standard output is read to the end, so
            // neither pipe fills up; both only return once ffmpeg exits.
            var errorTask = process.StandardError.ReadToEndAsync(); // Captura errores estándar
            // This blocks until ffmpeg closes its output, normally after "q" arrives from the
            // timer armed by ServerThread.
            string output = process.StandardOutput.ReadToEnd(); // Captura la salida estándar
            string error = errorTask.Result;
            process.WaitForExit();

            Console.WriteLine("Salida estándar de ffmpeg: " + output);
            Console.WriteLine("Errores estándar de ffmpeg: " + error);

            // A zero exit code counts as success; any other code is printed with the failure
            // message.
            Console.WriteLine(process.ExitCode == 0 ? "Grabación finalizada. El archivo se encuentra en: " + outputFileName : "Error en la grabación: ffmpeg terminó con el código " + process.ExitCode);
        }
        catch (Exception e)
        {
            Console.WriteLine("Error al iniciar la grabación: " + e.ToString());
        }
        finally
        {
            process.Close();
        }
    }

    // Método para detener la grabación
    static void StopRecording(object state)
    {
        // If the control file appears before Main assigns process, Item1 is null and the write
        // throws, which the catch only reports.
        var data = (Tuple<System.Diagnostics.Process, string>)state;
        try
        {
            data.Item1.StandardInput.Write("q"); // Termina el proceso de grabación
            Console.WriteLine("Grabación detenida después de 10 segundos. El archivo se encuentra en: " + data.Item2);
        }
        catch (Exception e)
        {
            Console.WriteLine("Error al detener la grabación: " + e.Message);
        }
    }

    /// <summary>
    /// ffplay prints the device list to its streams while the dummy input fails. Each line
    /// containing the whole word "audio", in any case, is reduced to its quoted name and appended
    /// with a newline.
    /// </summary>
    static string ListAudioDevices()
    {
        System.Diagnostics.Process p = new System.Diagnostics.Process();
        p.StartInfo.FileName = "ffplay";
        p.StartInfo.Arguments = "-list_devices true -f dshow -i dummy";
        p.StartInfo.RedirectStandardOutput = true;
        p.StartInfo.RedirectStandardError = true;
        p.StartInfo.UseShellExecute = false;
        p.StartInfo.CreateNoWindow = true;

        string output = "";

        p.OutputDataReceived += (sender, e) =>
        {
            if (e.Data != null && Regex.IsMatch(e.Data, @"\b(audio)\b", RegexOptions.IgnoreCase))
            {
                output += ExtractDeviceNameFromLine(e.Data) + Environment.NewLine; // Agrega una nueva línea
            }
        };

        p.ErrorDataReceived += (sender, e) =>
        {
            if (e.Data != null && Regex.IsMatch(e.Data, @"\b(audio)\b", RegexOptions.IgnoreCase))
            {
                output += ExtractDeviceNameFromLine(e.Data) + Environment.NewLine; // Agrega una nueva línea
            }
        };

        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // The parameterless WaitForExit also waits for the asynchronous readers to reach end of
        // stream, so output is complete when it is returned.
        p.WaitForExit();

        return output;
    }

    static string ExtractDeviceNameFromLine(string line)
    {
        // The lazy pattern takes only the first quoted span. A line with no quotes is returned
        // unchanged, so applying this twice to a name does no harm.
        Match match = Regex.Match(line, "\"(.*?)\"");
        return match.Success ? match.Groups[1].Value : line; // Devuelve solo el nombre del dispositivo
    }

    static string GetDefaultAudioDevice()
    {
        MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
        MMDevice defaultDevice = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
        return defaultDevice.FriendlyName; // Devuelve solo el nombre del dispositivo
    }

    /// <summary>
    /// Callers pass sets built by Split, which always yields at least one element, so union is
    /// never 0.
    /// </summary>
    static double CalculateJaccardCoefficient(HashSet<string> set1, HashSet<string> set2)
    {
        int intersection = set1.Intersect(set2).Count();
        int union = set1.Union(set2).Count();
        return (double)intersection / union;
    }

    static string FindMostSimilarDevice(string targetDevice, string devicesList)
    {
        // For example, "Speakers (Realtek Audio)" becomes {Speakers, (Realtek, Audio)}. Against
        // "Speakers (Realtek High Definition Audio)", 3 shared words over 5 distinct gives 0.6.
        var targetWords = targetDevice.Split(' ').ToHashSet();

        // Trim also removes the \r left by Environment.NewLine after splitting on \n.
        var devices = devicesList.Split('\n').Select(line => line.Trim()).Where(line => !string.IsNullOrEmpty(line));

        // OrderByDescending is stable, so among equal scores the device listed first wins.
        var mostSimilarDevice = devices.OrderByDescending(deviceName =>
            CalculateJaccardCoefficient(targetWords, deviceName.Split(' ').ToHashSet())).FirstOrDefault();

        // With no candidate lines, this message itself is returned and ends up as the audio device
        // name in ffmpeg's arguments.
        return mostSimilarDevice != null ? ExtractDeviceNameFromLine(mostSimilarDevice) : "No se encontró un dispositivo similar.";
    }

    static void ServerThread()
    {
        string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string filePath = Path.Combine(currentDirectory, "Control.allavia");

        while (true)
        {
            // The timer is one-shot (period Infinite) and captures process and outputFileName as
            // they are at this moment.
            if (File.Exists(filePath))
            {
                // The control file is deleted first so the same file triggers the stop only once;
                // creating it again schedules another stop.
                File.Delete(filePath);

                // Crea un nuevo temporizador que se disparará después de 1 segundo
                timer = new System.Threading.Timer(StopRecording, new Tuple<System.Diagnostics.Process, string>(process, outputFileName), 1000, Timeout.Infinite);
            }
            // With one-second polling plus the one-second due time, the stop lands roughly one to
            // two seconds after the file is created.
            Thread.Sleep(1000);

        }
    }

    static void EscribirRutaDocumentos()
    {
        try
        {
            string documentosPath = ObtenerRutaDocumentos();
            Console.WriteLine("Ruta de documentoso: " + documentosPath);
        }
        catch (Exception e)
        {
            Console.WriteLine("Error al obtener la ruta de documentos: " + e.Message);
        }
    }

    static string ObtenerRutaDocumentos()
    {
        // The buffer holds 260 characters. A non-zero return becomes an exception, which
        // EscribirRutaDocumentos catches and prints.
        var sb = new System.Text.StringBuilder(260);
        if (SHGetFolderPath(IntPtr.Zero, 5, IntPtr.Zero, 0, sb) == 0) // 5 es para Documentos
        {
            return sb.ToString();
        }
        else
        {
            throw new Exception("No se pudo obtener la ruta de documentos.");
        }
    }
}
