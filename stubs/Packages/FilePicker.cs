// Stands in for Plugin.FilePicker: the answers come from the console's "file PATH" command.
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;

namespace Plugin.FilePicker
{
    public static class CrossFilePicker
    {
        /// <summary>
        /// Paths queued by the console; each pick takes one, none means cancelled.
        /// </summary>
        public static readonly ConcurrentQueue<string> Answers = new ConcurrentQueue<string>();

        public static IFilePicker Current { get; } = new QueuedFilePicker();
    }

    public interface IFilePicker
    {
        Task<FileData> PickFile(string[] allowedTypes = null);
    }

    public class FileData
    {
        public FileData(string filePath)
        {
            FilePath = filePath;
            FileName = Path.GetFileName(filePath);
        }

        public string FilePath { get; }
        public string FileName { get; }
    }

    class QueuedFilePicker : IFilePicker
    {
        public Task<FileData> PickFile(string[] allowedTypes = null)
        {
            FileData data = null;
            if (CrossFilePicker.Answers.TryDequeue(out string path))
                data = new FileData(path);
            return Task.FromResult(data);
        }
    }
}
