// Stand-in for the mcumgr command-line tool, which the app embeds and runs to manage a bar's
// firmware images. It answers the commands that McuMgr sends, but instead of talking to a bar over
// the serial port it keeps the bar's two image slots in a small file in the temp folder named after
// the port. A real bar needs the real mcumgr tool in its place.

using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace McuMgrStub;

internal class Image
{
    public string Version { get; set; } = "";
    public bool Bootable { get; set; }
    public bool Active { get; set; }
    public bool Confirmed { get; set; }
    public bool Pending { get; set; }
    public string Hash { get; set; } = "";
}

internal static class Program
{
    private const uint ImageMagic = 0x96f3b83d;
    private const int ChunkSize = 512;

    private static int Main(string[] args)
    {
        // --conntype serial --connstring="dev=PORT,baud=115200,mtu=512" -t 5 -r 5 COMMAND...
        var port = "";
        var words = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg.StartsWith("--connstring="))
                port = PortOf(arg.Substring("--connstring=".Length));
            else if (arg == "--conntype" || arg == "-t" || arg == "-r")
                i++;
            else
                words.Add(arg);
        }

        var statePath = Path.Combine(Path.GetTempPath(),
            "mcumgr-" + string.Join("_", port.Split(Path.GetInvalidFileNameChars())) + ".json");
        var slots = Load(statePath);

        try
        {
            switch (string.Join(" ", words.Take(words.FirstOrDefault() == "image" ? 2 : 1)))
            {
                case "image list":
                    PrintList(slots);
                    return 0;
                case "image upload":
                    slots[1] = Upload(words.Skip(2).LastOrDefault(w => w != "-e"));
                    break;
                case "image test":
                    SlotWithHash(slots, words.ElementAtOrDefault(2)).Pending = true;
                    PrintList(slots);
                    break;
                case "image confirm":
                    var image = SlotWithHash(slots, words.ElementAtOrDefault(2));
                    if (!image.Active)
                        throw new InvalidOperationException("image " + image.Hash + " is not active");
                    image.Confirmed = true;
                    PrintList(slots);
                    break;
                case "reset":
                    // The bar boots a pending slot 1 image: it becomes the active one in slot 0
                    // until it is confirmed, and the old image moves to slot 1.
                    if (slots[1] is { Pending: true } next)
                    {
                        next.Pending = false;
                        next.Active = true;
                        next.Confirmed = false;
                        slots[0]!.Active = false;
                        slots[1] = slots[0];
                        slots[0] = next;
                    }
                    Console.WriteLine("Done");
                    break;
                case "echo":
                    Console.WriteLine(string.Join(" ", words.Skip(1)));
                    return 0;
                default:
                    throw new InvalidOperationException("unknown command: " + string.Join(" ", words));
            }
        }
        catch (Exception e) when (e is InvalidOperationException or IOException)
        {
            Console.Error.WriteLine("Error: " + e.Message);
            return 1;
        }

        File.WriteAllText(statePath, JsonSerializer.Serialize(slots));
        return 0;
    }

    private static string PortOf(string connstring) =>
        connstring.Split(',').FirstOrDefault(p => p.StartsWith("dev="))?.Substring("dev=".Length) ?? "";

    /// <summary>
    /// A bar that was never seen has one confirmed, active image of version 1.0.0 in slot 0.
    /// </summary>
    private static Image?[] Load(string statePath)
    {
        if (File.Exists(statePath))
            return JsonSerializer.Deserialize<Image?[]>(File.ReadAllText(statePath))!;

        return new Image?[]
        {
            new Image
            {
                Version = "1.0.0", Bootable = true, Active = true, Confirmed = true,
                Hash = Convert.ToHexStringLower(SHA256.HashData("1.0.0"u8))
            },
            null
        };
    }

    private static Image SlotWithHash(Image?[] slots, string? hash) =>
        slots.FirstOrDefault(s => s != null && string.Equals(s.Hash, hash, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("no image with hash " + hash);

    /// <summary>
    /// Reads the version from the MCUboot header at the start of the file and sends the file in
    /// chunks, printing the progress of each.
    /// </summary>
    private static Image Upload(string? file)
    {
        if (file == null)
            throw new InvalidOperationException("no image file given");
        var data = File.ReadAllBytes(file);
        if (data.Length < 32 || BinaryPrimitives.ReadUInt32LittleEndian(data) != ImageMagic)
            throw new InvalidOperationException(file + " is not an MCUboot image");

        var version = string.Format("{0}.{1}.{2}", data[20], data[21],
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(22)));

        for (var sent = Math.Min(ChunkSize, data.Length); ; sent = Math.Min(sent + ChunkSize, data.Length))
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} B / {1} B  {2:F2}%",
                sent, data.Length, 100.0 * sent / data.Length));
            if (sent == data.Length)
                break;
        }
        Console.WriteLine("Done");

        return new Image { Version = version, Bootable = true, Hash = Convert.ToHexStringLower(SHA256.HashData(data)) };
    }

    private static void PrintList(Image?[] slots)
    {
        Console.WriteLine("Images:");
        for (var slot = 0; slot < slots.Length; slot++)
        {
            var image = slots[slot];
            if (image == null)
                continue;
            var flags = new[] { image.Active ? "active" : null, image.Confirmed ? "confirmed" : null, image.Pending ? "pending" : null };
            Console.WriteLine($" image=0 slot={slot}");
            Console.WriteLine($"    version: {image.Version}");
            Console.WriteLine($"    bootable: {(image.Bootable ? "true" : "false")}");
            Console.WriteLine($"    flags: {string.Join(" ", flags.Where(f => f != null))}");
            Console.WriteLine($"    hash: {image.Hash}");
        }
        Console.WriteLine("Split status: N/A (0)");
    }
}
