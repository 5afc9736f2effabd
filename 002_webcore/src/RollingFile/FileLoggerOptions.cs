using System;
using web_core.RollingFile.Internal;

namespace web_core.RollingFile {
    /// <summary>
    /// Options for the <see cref="FileLogger"/>.
    /// </summary>
    public class FileLoggerOptions : BatchingLoggerOptions {
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes.
        /// </summary>
        private int? _fileSizeLimit = 10 * 1024 * 1024;
        private int? _retainedFileCountLimit = 24;
        private string _fileName = "logs-";
        private string _extension = "txt";

        /// <summary>
        /// Gets or sets a strictly positive value representing the maximum log size in bytes or null for no limit.
        /// Once the log is full, no more messages will be appended.
        /// Defaults to <c>10MB</c>.
        /// </summary>
        public int? FileSizeLimit {
            get => _fileSizeLimit;
            set {
                // Null passes this check, because a comparison with null is false, and null means
                // no limit. Zero and negative values throw.
                if (value <= 0) {
                    throw new ArgumentOutOfRangeException (nameof (value), $"{nameof (FileSizeLimit)} must be positive.");
                }

                _fileSizeLimit = value;
            }
        }

        /// <summary>
        /// Gets or sets a strictly positive value representing the maximum retained file count or null for no limit.
        /// Defaults to <c>24</c>.
        /// </summary>
        public int? RetainedFileCountLimit {
            get => _retainedFileCountLimit;
            set {
                // Same rule as FileSizeLimit: null means no limit, and zero or less throws.
                if (value <= 0) {
                    throw new ArgumentOutOfRangeException (nameof (value), $"{nameof (RetainedFileCountLimit)} must be positive.");
                }

                _retainedFileCountLimit = value;
            }
        }


        /// <summary>
        /// Получает или задает значение, определяющее префикс файла, содержащего журнал (по умолчанию — <c>«logs-»</c>).
        /// </summary>
        public string FileName {
            get => _fileName;
            set {
                // Null or empty throws. Any other text, including whitespace, is kept as the
                // prefix.
                if (string.IsNullOrEmpty (value)) {
                    throw new ArgumentException (nameof (value));
                }

                _fileName = value;
            }
        }

        /// <summary>
        /// Получает или задает значение, определяющее расширение файла, содержащего журнал (по умолчанию — <c>«txt»</c>).
        /// </summary>
        public string Extension {
            get => _extension;
            // Leading dots are dropped, so ".txt", "..txt" and "txt" give the same extension. Null
            // stays null.
            set => _extension = value?.TrimStart ('.');
        }

        /// <summary>
        /// Get или задает значение, которое определяет  периодичность логирования на основе файлов. По умолчанию — <see cref="PeriodicityOptions.Daily"/>.
        /// </summary>
        /// <seealso cref="FileLoggerOptions"/>
        public PeriodicityOptions Periodicity { get; set; } = PeriodicityOptions.Daily;

        /// <summary>
        /// Get или задает для логирования каталог LogDirectory путь. По умолчанию — <c>«wwwroot//temp//Logs»</c>.
        /// </summary>
        public string LogDirectory { get; set; } = "wwwroot//temp//Logs";
    }
}
