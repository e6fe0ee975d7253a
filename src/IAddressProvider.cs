/*
 * Contract with one method, IP, which returns a string.
 */
namespace RalbeTia
{
    public interface IAddressProvider
    {
        string IP();
    }
}
