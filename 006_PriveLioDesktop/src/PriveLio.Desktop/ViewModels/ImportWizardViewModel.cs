/*
 * Names the import wizard's steps, declared from file choice through to Done.
 */
namespace PriveLio.Desktop.ViewModels;

public enum ImportStep
{
    File,
    Map,
    Preview,
    Running,
    Done,
}
