/*
 * Resolves the per-user folders that hold the app's database, backups, room images and invoices,
 * all under one folder in the roaming application data directory. Every getter that returns a
 * directory creates it first, so callers can write into it straight away.
 */
using System.IO;

namespace RoomPilot.Services;

public static class AppPaths
{
    public static string AppDataDirectory
    {
        get
        {
            string root = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string directory = Path.Combine(root, "RoomPilot Pro");
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // access is harmless.
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    public static string DatabasePath => Path.Combine(AppDataDirectory, "roompilot.db");

    public static string BackupDirectory
    {
        get
        {
            string directory = Path.Combine(AppDataDirectory, "Backups");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    public static string RoomImagesDirectory
    {
        get
        {
            string directory = Path.Combine(AppDataDirectory, "RoomImages");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    public static string InvoiceDirectory
    {
        get
        {
            string directory = Path.Combine(AppDataDirectory, "Invoices");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }
}
