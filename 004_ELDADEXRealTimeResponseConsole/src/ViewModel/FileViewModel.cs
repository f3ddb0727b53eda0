namespace ELDADEXRealTimeResponseConsole.ViewModel
{
    using System;
    using System.IO;

    /// <summary>
    /// The ELDADEXRealTimeResponseConsole file view.
    /// </summary>
    public class FileViewModel : BaseViewModel
    {
        private bool readContentDuringStartup = false;

        /// <summary>
        /// The file info.
        /// </summary>
        private FileInfo fileInfo = null;

        /// <summary>
        /// The content.
        /// </summary>
        private string content = null;

        /// <summary>
        /// Gets the file info.
        /// </summary>
        public FileInfo FileInfo
        {
            get
            {
                return this.fileInfo;
            }
        }

        /// <summary>
        /// Gets or sets ELDADEXRealTimeResponseConsole content.
        /// </summary>
        public string Content
        {
            get
            {
                // Lazy read: only when startup reading was off and nothing is loaded yet; after
                // startup reading, a null content stays null.
                if (!this.readContentDuringStartup && this.content == null)
                {
                    this.ReadContent();

                    // A missing, unreadable or failed file becomes an empty string, so the getter
                    // does not read again on every access.
                    if (this.content == null)
                    {
                        this.content = "";
                    }
                }

                return this.content;
            }

            set
            {
                // Equal values raise no change notification, so rebinding the same text does not
                // mark the file dirty.
                if (this.content != value)
                {
                    this.content = value;
                    this.OnPropertyChanged("Content");
                    this.UpdateIsDirty();
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileViewModel"/> class.
        /// </summary>
        /// <param name="fileInfo"> The file InfoV. </param>
        /// <param name="readContent"> Flag to read content. </param>
        public FileViewModel(FileInfo fileInfo, bool readContent = false)
        {
            // Reset first so the fields start empty before the new file is assigned.
            this.Clear();
            this.fileInfo = fileInfo;
            this.readContentDuringStartup = readContent;
            this.IsDirty = false;

            if (this.readContentDuringStartup)
            {
                this.ReadContent();
            }
        }

        /// <summary>
        /// Clear.
        /// </summary>
        private void Clear()
        {
            this.fileInfo = null;
            this.content = null;
        }

        /// <summary>
        /// Update dirty flag.
        /// </summary>
        private void UpdateIsDirty()
        {
        }

        /// <summary>
        /// Read the file content.
        /// </summary>
        private void ReadContent()
        {
            // Cleared before reading so any failure leaves content null rather than stale text.
            this.content = null;

            if (
                (this.fileInfo != null)
                && (this.fileInfo.Exists))
            {
                try
                {
                    // On a read error content stays null and callers see no exception; the error is
                    // kept in HasErrors and ErrorMessage.
                    this.content = System.IO.File.ReadAllText(this.fileInfo.FullName, System.Text.Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    this.HasErrors = true;
                    this.ErrorMessage = ex.Message;
                }
            }
        }
    }
}
