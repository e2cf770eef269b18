/*
 * Asks the update web service for the latest build of a product. GetProductLastBuild puts its
 * three arguments into a request body and sends it through the channel that ClientBase builds from
 * the binding and address given to the constructor. It then copies the response body into its
 * boolean result and two out strings. The message contracts are unwrapped, so each message holds a
 * single body member whose Name and Namespace form the SOAP body element, and the data contract
 * inside it sets the order of its fields with the Order values. The other message classes here
 * have no members.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace PrideVex.UpdatesService
{
    /// <summary>
    /// Client of the update web service (SOAP over BasicHttpBinding). Only GetProductLastBuild
    /// is called, so only its messages carry members.
    /// </summary>
    public class UpdatesSoapClient : ClientBase<UpdatesSoap>
    {
        /// <summary>
        /// The caller supplies both the transport binding and the service address, and the base
        /// class creates the UpdatesSoap channel from them.
        /// </summary>
        public UpdatesSoapClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Latest build of a product: true when there is one, with its version and download URL.
        /// </summary>
        public bool GetProductLastBuild(string productName, bool releaseOnly, bool forceUpdateOnly, out string version, out string updateUrl)
        {
            // The call is synchronous, and a transport or SOAP fault is thrown from here. In that
            // case the method ends with an exception instead of returning false.
            GetProductLastBuildResponse res = Channel.GetProductLastBuild(new GetProductLastBuildRequest
            {
                Body = new GetProductLastBuildRequestBody { productName = productName, releaseOnly = releaseOnly, forceUpdateOnly = forceUpdateOnly }
            });
            // Because of EmitDefaultValue false, the reply may leave out version or updateUrl, and
            // an omitted field deserializes as null.
            version = res.Body.version;
            updateUrl = res.Body.updateUrl;
            // The returned flag is separate from the out strings, which are set even when the flag
            // is false, so callers check the flag before using them.
            return res.Body.GetProductLastBuildResult;
        }
    }

    /// <summary>
    /// With IsWrapped false no extra wrapper element is added, so the body member named
    /// "GetProductLastBuild" is itself the operation element.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class GetProductLastBuildRequest
    {
        /// <summary>
        /// This Name and Namespace have to match the operation element that the service reads, and
        /// Order 0 makes the body the only part.
        /// </summary>
        [MessageBodyMember(Name = "GetProductLastBuild", Namespace = "http://tempuri.org/", Order = 0)]
        public GetProductLastBuildRequestBody Body;
    }

    [DataContract(Namespace = "http://tempuri.org/")]
    public class GetProductLastBuildRequestBody
    {
        /// <summary>
        /// EmitDefaultValue false means a null productName is left out of the message, with no
        /// empty element sent.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 0)] public string productName;
        /// <summary>
        /// The two booleans keep the default EmitDefaultValue, so they are written even when false,
        /// and Order fixes the sequence productName, releaseOnly, forceUpdateOnly.
        /// </summary>
        [DataMember(Order = 1)] public bool releaseOnly;
        [DataMember(Order = 2)] public bool forceUpdateOnly;
    }

    /// <summary>
    /// This is unwrapped like the request, so the element "GetProductLastBuildResponse" is the body
    /// member itself.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class GetProductLastBuildResponse
    {
        [MessageBodyMember(Name = "GetProductLastBuildResponse", Namespace = "http://tempuri.org/", Order = 0)]
        public GetProductLastBuildResponseBody Body;
    }

    [DataContract(Namespace = "http://tempuri.org/")]
    public class GetProductLastBuildResponseBody
    {
        /// <summary>
        /// The result comes first in the reply and is always present, because it keeps the default
        /// EmitDefaultValue.
        /// </summary>
        [DataMember(Order = 0)] public bool GetProductLastBuildResult;
        [DataMember(EmitDefaultValue = false, Order = 1)] public string version;
        [DataMember(EmitDefaultValue = false, Order = 2)] public string updateUrl;
    }

    /// <summary>
    /// Same unwrapped layout as the GetProductLastBuild request, with the body element named
    /// CheckForUpdateMsi_VC.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class CheckForUpdateMsi_VCRequest
    {
        [MessageBodyMember(Name = "CheckForUpdateMsi_VC", Namespace = "http://tempuri.org/", Order = 0)]
        public CheckForUpdateMsi_VCRequestBody Body;
    }

    /// <summary>
    /// Same layout again, with the body element named CheckForUpdate_FilesList.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class CheckForUpdate_FilesListRequest
    {
        [MessageBodyMember(Name = "CheckForUpdate_FilesList", Namespace = "http://tempuri.org/", Order = 0)]
        public CheckForUpdate_FilesListRequestBody Body;
    }

    /// <summary>
    /// A data contract in the same namespace with no members, so it serializes to an empty element.
    /// </summary>
    [DataContract(Namespace = "http://tempuri.org/")] public class FileDetails { }

    // Messages of the operations nothing here calls.
    [MessageContract(IsWrapped = false)] public class CheckForUpdateMsi_VCResponse { }
    [MessageContract(IsWrapped = false)] public class CheckForUpdate_FilesListResponse { }
    [MessageContract(IsWrapped = false)] public class GetAdvertsRequest { }
    [MessageContract(IsWrapped = false)] public class GetAdvertsResponse { }
    [MessageContract(IsWrapped = false)] public class GetAdvertFilesRequest { }
    [MessageContract(IsWrapped = false)] public class GetAdvertFilesResponse { }
    [MessageContract(IsWrapped = false)] public class GetProductBuildsRequest { }
    [MessageContract(IsWrapped = false)] public class GetProductBuildsResponse { }
    [MessageContract(IsWrapped = false)] public class GetDownloadsCountRequest { }
    [MessageContract(IsWrapped = false)] public class GetDownloadsCountResponse { }
    [MessageContract(IsWrapped = false)] public class UploadNewBuildRequest { }
    [MessageContract(IsWrapped = false)] public class UploadNewBuildResponse { }
    [MessageContract(IsWrapped = false)] public class GetProductUpdateTypeRequest { }
    [MessageContract(IsWrapped = false)] public class GetProductUpdateTypeResponse { }
    [MessageContract(IsWrapped = false)] public class IsBBProductRequest { }
    [MessageContract(IsWrapped = false)] public class IsBBProductResponse { }
    [MessageContract(IsWrapped = false)] public class GetProductInstallerRequest { }
    [MessageContract(IsWrapped = false)] public class GetProductInstallerResponse { }
    [MessageContract(IsWrapped = false)] public class CheckForUpdateMsiAllVersionRequest { }
    [MessageContract(IsWrapped = false)] public class CheckForUpdateMsiAllVersionResponse { }
    [MessageContract(IsWrapped = false)] public class CheckForUpdateForDownloadsRequest { }
    [MessageContract(IsWrapped = false)] public class CheckForUpdateForDownloadsResponse { }
    [MessageContract(IsWrapped = false)] public class CheckForUpdateMsiRequest { }
    [MessageContract(IsWrapped = false)] public class CheckForUpdateMsiResponse { }
    [MessageContract(IsWrapped = false)] public class UpdateDownloadsInfoRequest { }
    [MessageContract(IsWrapped = false)] public class UpdateDownloadsInfoResponse { }
    [MessageContract(IsWrapped = false)] public class RegisterUserRequest { }
    [MessageContract(IsWrapped = false)] public class RegisterUserResponse { }
    [MessageContract(IsWrapped = false)] public class RegisterNewUserRequest { }
    [MessageContract(IsWrapped = false)] public class RegisterNewUserResponse { }
}
