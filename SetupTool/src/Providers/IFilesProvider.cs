/*
 * Interface with one method, Open, which returns a string from an implementation-defined source.
 */
namespace SetupTool.Providers
{
    public interface IFilesProvider
    {
        string Open();
    }
}
