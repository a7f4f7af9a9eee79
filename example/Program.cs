// Example host for EvnoTro: does the engine's part (creates the package's classes and drives
// them) for one job a command.
using System;
using System.IO;
using System.Linq;
using EvnoTro.FMZip;
using EvnoTro.TORNETEC;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        switch (args.Length > 0 ? args[0] : "")
        {
            case "demo": return Demo();
            case "zip" when args.Length > 1: return Zip(args[1]);
        }
        Console.WriteLine("usage: dotnet run --project example -- demo | zip FILE");
        return 2;
    }

    // A GameObject with a Renderer and DemoObjectAnimation: Start once, then Update a frame at a time.
    static int Demo()
    {
        var gameObject = new GameObject("Demo");
        gameObject.AddComponent<Renderer>();
        var animation = gameObject.AddComponent<DemoObjectAnimation>();
        animation.color = new Color(0.2f, 0.6f, 1f);
        gameObject.SendMessage("Start");
        for (int frame = 0; frame < 5; frame++)
        {
            System.Threading.Thread.Sleep(100);
            gameObject.SendMessage("Update");
            Console.WriteLine($"frame {frame}: position {gameObject.transform.position}");
        }
        Console.WriteLine("material colour " + gameObject.GetComponent<Renderer>().material.color);
        return 0;
    }

    // Gzip a file through FMZipCore and back.
    static int Zip(string path)
    {
        byte[] input = File.ReadAllBytes(path);
        byte[] compressed = FMZipCore.Compress(input, FMZipCompressionLevel.Z_DEFAULT_COMPRESSION);
        byte[] output = FMZipCore.Decompress(compressed);
        Console.WriteLine($"{path}: {input.Length} bytes, compressed {compressed?.Length ?? 0} bytes, decompressed {output?.Length ?? 0} bytes, equal: {output != null && output.SequenceEqual(input)}");
        return 0;
    }
}
