/*
 * Contract for activating, returning, evaluating and checking license codes against a store, plus
 * a connection test.
 */
namespace RalbeTia
{
    using Activate;
    using System.Collections.Generic;

    public interface LicenseStore
    {
        /// <summary>
        /// Activate is overloaded, taking either a request or an Activation_DTO.
        /// </summary>
        ActivationResponse Activate(ActivationRequest request);

        ActivationResponse Activate(Activation_DTO dto);

        ReturnResponse Return(ReturnRequest request);

        OperationResponse Evaluate (OperationRequest request) ;

        DBOperationStatus TestConnection();

        States Check(string code);

        /// <summary>
        /// Both readers take a license and list its activations or codes.
        /// </summary>
        List<Activation_DTO> ReadAllActivations (DBLicense lic) ;
        List<string> ReadAllCodes(DBLicense license);
    }
}
