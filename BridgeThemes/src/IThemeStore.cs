/*
 * Store contract covering request/response calls, package lookup by id, and keyed picture uploads.
 */
namespace Bridge.Themes;

internal interface IThemeStore
{
    (int Status, string Json) Send(string method, string path, string body, string? key = null);

    string? Package(string id);

    int SendPicture(string id, byte[] png, string key);
}
