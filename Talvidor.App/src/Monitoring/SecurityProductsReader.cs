/*
 * Lists the antivirus and firewall products registered with Windows Security Center. It queries
 * the local root\SecurityCenter2 namespace through the WMI scripting COM locator and reads two
 * executable-path properties from each product. Each usable path is turned into an executable plus
 * its publisher. COM exceptions, access, binder, IO and argument errors produce an unsuccessful
 * inventory that keeps what was gathered, with the error text. Every COM object obtained is
 * released in a finally block.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Talvidor.App.Monitoring;

internal static class SecurityProductsReader
{
    public static SecurityProductInventory Read()
    {
        object? locatorValue = null;
        object? services = null;
        var products = new List<SecurityProduct>();

        try
        {
            // If the scripting locator ProgID is not registered, the result is an empty,
            // unsuccessful inventory rather than an exception.
            Type? locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
            if (locatorType == null)
                return new SecurityProductInventory(false, Array.Empty<SecurityProduct>());

            locatorValue = Activator.CreateInstance(locatorType);
            dynamic locator = locatorValue!;
            // "." targets the local machine.
            services = locator.ConnectServer(".", "root\\SecurityCenter2");

            foreach (string className in new[] { "AntiVirusProduct", "FirewallProduct" })
            {
                // Both classes go into one list, so antivirus and firewall entries are not told
                // apart in the result.
                object result = ((dynamic)services!).ExecQuery($"SELECT * FROM {className}");
                try
                {
                    foreach (object rawProduct in (System.Collections.IEnumerable)result)
                    {
                        try
                        {
                            dynamic product = rawProduct;
                            Add(ReadProperty(product, "pathToSignedProductExe"), products);
                            Add(ReadProperty(product, "pathToSignedReportingExe"), products);
                        }
                        finally
                        {
                            // The item is released even when reading its properties throws.
                            Release(rawProduct);
                        }
                    }
                }
                finally
                {
                    Release(result);
                }
            }

            return new SecurityProductInventory(true, products);
        }
        catch (Exception exception) when (
            exception is COMException or UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or IOException or ArgumentException)
        {
            // Products collected before the failure are kept, so a failed inventory can still hold
            // a partial list.
            return new SecurityProductInventory(false, products, exception.ToString());
        }
        finally
        {
            // Runs on every exit path, including the early return when the ProgID is missing.
            Release(services);
            Release(locatorValue);
        }
    }

    private static string? ReadProperty(dynamic product, string name)
    {
        object properties = product.Properties_;
        object? property = null;
        try
        {
            property = ((dynamic)properties).Item(name);
            return (string?)((dynamic)property!).Value;
        }
        finally
        {
            // The property is released before the collection it came from.
            Release(property);
            Release(properties);
        }
    }

    private static void Add(string? command, List<SecurityProduct> products)
    {
        // Empty or absent property values add nothing.
        if (string.IsNullOrWhiteSpace(command))
            return;

        string? executable = StartupAppsReader.ExecutableFromCommand(command);
        // Only a fully qualified path such as C:\Dir\app.exe is kept; a relative or unparsable
        // command is dropped.
        if (executable == null || !Path.IsPathFullyQualified(executable))
            return;

        // The publisher comes from the file's version resource and stays null when the file is not
        // on disk; no deduplication happens, so the same executable named by both properties is
        // added twice.
        string? publisher = File.Exists(executable)
            ? System.Diagnostics.FileVersionInfo.GetVersionInfo(executable).CompanyName
            : null;
        products.Add(new SecurityProduct(executable, publisher));
    }

    private static void Release(object? value)
    {
        // Null and non-COM values are skipped.
        if (value != null && Marshal.IsComObject(value))
            Marshal.ReleaseComObject(value);
    }
}
