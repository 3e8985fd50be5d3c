/*
 * Callback signatures that pass error, progress or status messages as strings.
 */
namespace Utilities
{
    public delegate void OnErrorDelegate(string error);
    public delegate void OnProgresDelegate(string progressMsg);
    public delegate void OnStatusDelegate(string msg);
    public delegate void ShowStatusDelegate(string msg);
}
