/*
 * Three values: no offer, an Add offer, or asking a manager.
 */
namespace PriveLio.Desktop.ViewModels;

public enum QuickAddOffer
{
    None,
    Add,
    AskManager,
}
