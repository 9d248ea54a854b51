/*
 * Holds the list of security products found on the machine and decides whether an executable
 * belongs to one of them, by publisher or by file location.
 */
using System.IO;

namespace Talvidor.App.Monitoring;

internal sealed record SecurityProduct(string? Executable, string? Publisher);

internal sealed record SecurityProductInventory(
    bool Available,
    IReadOnlyList<SecurityProduct> Products,
    string? FailureReason = null)
{
    /// <summary>
    /// Returns true without any match when the inventory is unavailable or the path is blank or not
    /// fully qualified; otherwise it is true if any product matches the publisher or contains the
    /// path.
    /// </summary>
    public bool Protects(string? executable, string? publisher) =>
        !Available ||
        string.IsNullOrWhiteSpace(executable) ||
        !Path.IsPathFullyQualified(executable) ||
        Products.Any(product =>
        {
            if (!string.IsNullOrWhiteSpace(publisher) &&
                !string.IsNullOrWhiteSpace(product.Publisher) &&
                publisher.Trim().Equals(product.Publisher.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (product.Executable is not { } productExecutable ||
                !Path.IsPathFullyQualified(productExecutable))
            {
                return false;
            }

            var target = Path.GetFullPath(executable);
            var productPath = Path.GetFullPath(productExecutable);
            // The added separator keeps the directory match exact: with C:\P\A\svc.exe,
            // C:\P\A\sub\x.exe matches but C:\P\AB\x.exe does not.
            return target.Equals(productPath, StringComparison.OrdinalIgnoreCase) ||
                target.StartsWith(
                    Path.GetDirectoryName(productPath) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase);
        });
}
