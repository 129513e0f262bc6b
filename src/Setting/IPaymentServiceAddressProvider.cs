/*
 * Supplies the payment service server address through its single read-only Server property.
 */
namespace Brarovo.Front.Api.MiriZo.Setting
{
    public interface IPaymentServiceAddressProvider
    {
        string Server { get; }
    }
}
