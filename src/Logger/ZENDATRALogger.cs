using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.MailChimp.Logger
{
    public class ZENDATRALogger
    {
        private readonly bool _showDebugInfo;
        private const long MaxFileSizeBytes = 10 * 1024 * 1024;
        private static string _logFilePath;
        private static readonly SemaphoreSlim _fileLock = new SemaphoreSlim(1, 1);

        public ZENDATRALogger(bool showDebugInfo = false)
        {
            _showDebugInfo = showDebugInfo;
        }

        private static string ResolveLogFilePath()
        {
            if (_logFilePath != null)
                return _logFilePath;
        
            var safeDirectoryName = PluginLog.SystemName.Replace("/", "-");
            if (safeDirectoryName.Length == 0)
                safeDirectoryName = "_";
        
            _logFilePath = EngineContext.Current.Resolve<INopFileProvider>()
                .MapPath($"/Plugins/zendatra_data/{safeDirectoryName}/Log.txt");
            return _logFilePath;
        }
        
        public async Task LogMessageAsync(string message)
        {
            try
            {
                if (!_showDebugInfo)
                    return;
        
                message = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}{message}";
                
                await _fileLock.WaitAsync();
                
                try
                {
                    var fileInfo = new FileInfo(ResolveLogFilePath());
                    Directory.CreateDirectory(fileInfo.DirectoryName);
                    if (fileInfo.Exists && fileInfo.Length > MaxFileSizeBytes)
                        fileInfo.Delete();
        
                    using (var fileStream = new FileStream(fileInfo.FullName, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (var streamWriter = new StreamWriter(fileStream))
                    {
                        await streamWriter.WriteLineAsync(message);
                    }
                }
                finally
                {
                    _fileLock.Release();
                }
            }
            catch
            {
                //suppress any logging errors
            }
        }
        
        public void ClearLogFile()
        {
            _fileLock.Wait();
            try
            {
                var fileInfo = new FileInfo(ResolveLogFilePath());
                if (fileInfo.Exists)
                    fileInfo.Delete();
            }
            catch
            {
                // ignore errors during deletion
            }
            finally
            {
                _fileLock.Release();
            }
        }

        public string GetFileName()
        {
            return Path.GetFileName(ResolveLogFilePath());
        }
        
        public string GetLogFilePath()
        {
            return ResolveLogFilePath();
        }

        public async Task<byte[]?> ReadAllBytesAsync()
        {
            await _fileLock.WaitAsync();
            try
            {
                var path = ResolveLogFilePath();
                if (!File.Exists(path))
                    return null;
                return await File.ReadAllBytesAsync(path);
            }
            catch
            {
                return null;
            }
            finally
            {
                _fileLock.Release();
            }
        }
    }
}
