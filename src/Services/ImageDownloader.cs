using Azure.Storage.Blobs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SylaTor.HubSynchronization.WorkerService.Services
{
    /// <summary>
    /// Static holder for one blob client and one local assets root; Initialize must run before
    /// DownloadImagesAsync, and a later Initialize replaces both for every caller.
    /// </summary>
    public static class ImageDownloader
    {
        private static BlobServiceClient _blobClient;
        private static string _assetsPath = null;


        private static readonly string _moduleContainer = "eo-hub-module-images";
        private static readonly string _packageContainer = "eo-hub-package-images";

        /// <summary>
        /// Creates the Images/Modules and Images/Packages folders up front so the download methods
        /// can open files there without checking for the directory.
        /// </summary>
        public static void Initialize(string connectionString, string assetsPath = null)
        {
            _blobClient = new BlobServiceClient(connectionString);

            // Determine assets path
            if (string.IsNullOrEmpty(assetsPath))
            {
                // Use LocalApplicationData path
                var localDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                var appFolder = Path.Combine(localDataPath, "SylaTorHub");
                // With no path given, files land under
                // LocalApplicationData/SylaTorHub/Assets/Images/Modules or Images/Packages.
                _assetsPath = Path.Combine(appFolder, "Assets");
            }
            else
            {
                _assetsPath = assetsPath;
            }

            // Create directories if they don't exist
            Directory.CreateDirectory(Path.Combine(_assetsPath, "Images", "Modules"));
            Directory.CreateDirectory(Path.Combine(_assetsPath, "Images", "Packages"));
        }

        /// <summary>
        /// Each argument is a single id: it becomes one dictionary key with one result,
        /// so totalCount is at most 2. Passing both null gives "Success: 0/0".
        /// </summary>
        public static async Task<DownloadResults> DownloadImagesAsync(string moduleId = null, string packageId = null)
        {
            // Only the blob client is checked, since Initialize always sets the assets path in the
            // same call.
            if (_blobClient == null)
            {
                throw new InvalidOperationException("ImageDownloader not initialized. Call Initialize() first.");
            }

            var results = new DownloadResults();



            // Download the module image if an id is provided
            if (moduleId != null)
            {
                Console.WriteLine($"Downloading {moduleId} module images...");
                results.ModuleResults[moduleId] = await DownloadModuleImage(moduleId);
            }

            // Download the package image if an id is provided
            if (packageId != null)
            {
                Console.WriteLine($"Downloading {packageId} package images...");
                results.PackageResults[packageId] = await DownloadPackageImage(packageId);
            }

            // Log results
            var successCount = results.ModuleResults.Values.Count(v => v) + results.PackageResults.Values.Count(v => v);
            var totalCount = results.ModuleResults.Count + results.PackageResults.Count;
            // GetSkippedCount always returns 0, so the skipped figure printed here is always 0,
            // even when an image was skipped because it already existed.
            var skippedCount = results.GetSkippedCount();
            Console.WriteLine($"Download completed. Success: {successCount}/{totalCount} (Skipped existing: {skippedCount})");

            return results;
        }

        /// <summary>
        /// Returns true both for a fresh download and for a file already on disk, so a true result
        /// cannot tell the two apart. Failures are logged and returned as false, never thrown.
        /// </summary>
        private static async Task<bool> DownloadModuleImage(string moduleId, bool forceDownload = false)
        {
            try
            {
                // The id is used as-is in both the local file name and the blob name, with a .jpg
                // suffix.
                var localPath = Path.Combine(_assetsPath,"Images", "Modules", $"{moduleId}.jpg");

                // Check if file already exists
                if (!forceDownload && File.Exists(localPath))
                {
                    Console.WriteLine($"Module image already exists, skipping: {moduleId}.jpg");
                    // A file that already exists is trusted without comparing it to the blob, so a
                    // changed image is not fetched again unless forceDownload is set. The shown
                    // callers never set it.
                    return true; // Return true because file exists and is usable
                }

                var containerClient = _blobClient.GetBlobContainerClient(_moduleContainer);
                var blobClient = containerClient.GetBlobClient($"{moduleId}.jpg");

                // Check if blob exists in storage
                if (!await blobClient.ExistsAsync())
                {
                    Console.WriteLine($"Module image not found in blob storage: {moduleId}.jpg");
                    return false;
                }

                // Download the file. It takes its .jpg name only once whole, so a download that
                // fails partway leaves no .jpg for the next call to find and skip.
                using (var fileStream = File.Create(localPath + ".part"))
                    await blobClient.DownloadToAsync(fileStream);
                File.Move(localPath + ".part", localPath, true);
                Console.WriteLine($"Downloaded: {moduleId}.jpg");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error downloading module image {moduleId}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Same flow as DownloadModuleImage, but uses the package container and the Packages
        /// folder.
        /// </summary>
        private static async Task<bool> DownloadPackageImage(string packageId, bool forceDownload = false)
        {
            try
            {
                var localPath = Path.Combine(_assetsPath,"Images", "Packages", $"{packageId}.jpg");

                // Check if file already exists
                if (!forceDownload && File.Exists(localPath))
                {
                    Console.WriteLine($"Package image already exists, skipping: {packageId}.jpg");
                    return true; // Return true because file exists and is usable
                }

                var containerClient = _blobClient.GetBlobContainerClient(_packageContainer);
                var blobClient = containerClient.GetBlobClient($"{packageId}.jpg");

                // Check if blob exists in storage
                if (!await blobClient.ExistsAsync())
                {
                    Console.WriteLine($"Package image not found in blob storage: {packageId}.jpg");
                    return false;
                }

                // Download the file, as for modules
                using (var fileStream = File.Create(localPath + ".part"))
                    await blobClient.DownloadToAsync(fileStream);
                File.Move(localPath + ".part", localPath, true);
                Console.WriteLine($"Downloaded: {packageId}.jpg");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error downloading package image {packageId}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Maps each requested id to true (downloaded or already present) or false (missing in storage
    /// or an error).
    /// </summary>
    public class DownloadResults
    {
        public Dictionary<string, bool> ModuleResults { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, bool> PackageResults { get; set; } = new Dictionary<string, bool>();

        public int TotalSuccessful => ModuleResults.Values.Count(v => v) + PackageResults.Values.Count(v => v);
        public int TotalAttempted => ModuleResults.Count + PackageResults.Count;

        public int GetSkippedCount()
        {
            return 0;
        }


    }
}
