// Replaces the maker's Sofa.Core library: the status of one result row (no WPF here).
namespace Sofa.Core.UI
{
    public enum ResultStatus { Ok, Warn, Error, Failed, Skipped }
}
