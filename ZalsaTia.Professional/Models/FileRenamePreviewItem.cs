/*
 * Holds one row of a rename preview: the file and its type, the parsed artist, title, song ID and
 * tag, the proposed new name, a status text and whether renaming is allowed. Every property goes
 * through SetField. That method raises PropertyChanged with the property's name only when the
 * value actually changes, so a bound view updates just the cells that changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalsaTia.Professional.Models;

public sealed class FileRenamePreviewItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private string _filePath = string.Empty;
    private string _fileType = string.Empty;
    private string _originalName = string.Empty;
    private string _artist = string.Empty;
    private string _title = string.Empty;
    private string _songId = string.Empty;
    private string _tag = string.Empty;
    private string _proposedName = string.Empty;
    private string _status = string.Empty;
    private bool _canRename;

    public string FilePath { get => _filePath; set => SetField(ref _filePath, value); }
    public string FileType { get => _fileType; set => SetField(ref _fileType, value); }
    public string OriginalName { get => _originalName; set => SetField(ref _originalName, value); }
    public string Artist { get => _artist; set => SetField(ref _artist, value); }
    public string Title { get => _title; set => SetField(ref _title, value); }
    public string SongId { get => _songId; set => SetField(ref _songId, value); }
    public string Tag { get => _tag; set => SetField(ref _tag, value); }
    public string ProposedName { get => _proposedName; set => SetField(ref _proposedName, value); }
    public string Status { get => _status; set => SetField(ref _status, value); }
    public bool CanRename { get => _canRename; set => SetField(ref _canRename, value); }

    /// <summary>
    /// CallerMemberName fills propertyName with the calling property's name, so each setter passes
    /// only the field and the value. EqualityComparer&lt;T&gt;.Default compares both the string
    /// fields and the bool field.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
