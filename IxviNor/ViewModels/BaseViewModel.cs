/*
 * An empty class that view models can derive from; it declares no members.
 */
namespace IxviNor.ViewModels
{
    public class BaseViewModel
    {
    }
}
