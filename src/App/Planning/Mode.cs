/*
 * Three modes; Default is the zero value, which any unset Mode holds.
 */
namespace App.Planning
{
    public enum Mode
    {
        Default,
        Alternate,
        Custom
    }
}
