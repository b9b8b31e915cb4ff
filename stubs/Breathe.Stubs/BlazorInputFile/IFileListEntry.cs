// Stand-in for the BlazorInputFile package: a chosen file, read through ASP.NET Core's
// IBrowserFile with the file's own size allowed.
using Microsoft.AspNetCore.Components.Forms;

namespace BlazorInputFile;

public interface IFileListEntry
{
    string Name { get; }
    long Size { get; }
    Stream Data { get; }
}

internal class FileListEntry(IBrowserFile file) : IFileListEntry
{
    private Stream? _data;

    public string Name => file.Name;
    public long Size => file.Size;
    public Stream Data => _data ??= file.OpenReadStream(file.Size);
}
