namespace DaltaNia.ViewModels
{
    class H5LoaderViewModel
    {
    }
}
