namespace Brarovo.Front.Api.MiriZo.Setting
{
    public interface IPaymentServiceAddressProvider
    {
        /// <summary>
        /// Address of the payment service server.
        /// </summary>
        string Server { get; }
    }
}
