/*
 * Wraps the file-transfer service's SOAP operations in typed methods. Each method packs its
 * arguments into an object array in parameter order and hands it to the inherited Invoke. It then
 * casts the first element of the returned array to its result type. StartUploadFile is the one
 * call that also reads a second element, the updated node path. Answers and faults both come back
 * through Invoke, so a SOAP fault surfaces as an exception from the method that made the call.
 */
using System.Web.Services;
using System.Web.Services.Protocols;

namespace FTSWeb
{
    /// <summary>
    /// SOAP client of the file-transfer service ({FBConnectUrl}/FTS/FTSWebService.asmx): one method per
    /// operation that FTS.FTSClient calls; Url and CookieContainer come from the caller.
    /// </summary>
    [WebServiceBinding(Name = "FTSWebServiceSoap", Namespace = Ns)]
    public class FTSWebService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Namespace of every request and response, and the prefix of each SOAP action: the action
        /// of GetNode is this value followed by GetNode. It has to equal the service's own
        /// namespace, or the service cannot match the action and the answer elements.
        /// </summary>
        const string Ns = "http://tempuri.org/";

        /// <summary>
        /// The parameter names become the element names of the request, which is why UserName and
        /// Password keep their capitals. The answer carries no value and is discarded.
        /// </summary>
        [SoapDocumentMethod(Ns + "SetLoginDetails", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public void SetLoginDetails(string UserName, string Password) => Invoke("SetLoginDetails", new object[] { UserName, Password });

        /// <summary>
        /// For paging, the Marker string of the previous FTSNodeEnumResponse is passed back in as
        /// marker, and maxRes is sent to the service unchanged.
        /// </summary>
        [SoapDocumentMethod(Ns + "EnumNodes", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public FTSNodeEnumResponse EnumNodes(string parentNode, int maxRes, string marker) => (FTSNodeEnumResponse)Invoke("EnumNodes", new object[] { parentNode, maxRes, marker })[0];

        [SoapDocumentMethod(Ns + "GetNode", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public FTSNode GetNode(string nodePath) => (FTSNode)Invoke("GetNode", new object[] { nodePath })[0];

        [SoapDocumentMethod(Ns + "GetNodeById", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public FTSNode GetNodeById(int id) => (FTSNode)Invoke("GetNodeById", new object[] { id })[0];

        [SoapDocumentMethod(Ns + "CreateContainerNode", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public bool CreateContainerNode(string nodePath) => (bool)Invoke("CreateContainerNode", new object[] { nodePath })[0];

        [SoapDocumentMethod(Ns + "DeleteNode", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public bool DeleteNode(string nodePath) => (bool)Invoke("DeleteNode", new object[] { nodePath })[0];

        [SoapDocumentMethod(Ns + "RenameNode", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public bool RenameNode(string nodePath, string newName) => (bool)Invoke("RenameNode", new object[] { nodePath, newName })[0];

        /// <summary>
        /// Returns the upload settings (XML) and the node path the service chose.
        /// </summary>
        [SoapDocumentMethod(Ns + "StartUploadFile", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string StartUploadFile(ref string nodePath, string fileName, string metadata)
        {
            // Invoke returns the return value first and then the new values of ref parameters, so
            // results[0] is the settings XML and results[1] the node path.
            object[] results = Invoke("StartUploadFile", new object[] { nodePath, fileName, metadata });
            // Overwriting the caller's variable is what lets it see the path the service chose
            // instead of the one it passed in.
            nodePath = (string)results[1];
            return (string)results[0];
        }

        [SoapDocumentMethod(Ns + "UpdateUploadFileSettings", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string UpdateUploadFileSettings(string nodePath) => (string)Invoke("UpdateUploadFileSettings", new object[] { nodePath })[0];

        /// <summary>
        /// The answer element is read back into FTSClientErrorCode by member name. If the service
        /// sends a name this enum lacks, deserialization throws instead of returning a code.
        /// </summary>
        [SoapDocumentMethod(Ns + "CompleteUploadFile", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public FTS.FTSClientErrorCode CompleteUploadFile(string nodePath) => (FTS.FTSClientErrorCode)Invoke("CompleteUploadFile", new object[] { nodePath })[0];

        [SoapDocumentMethod(Ns + "CancelUploadFile", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public FTS.FTSClientErrorCode CancelUploadFile(string nodePath) => (FTS.FTSClientErrorCode)Invoke("CancelUploadFile", new object[] { nodePath })[0];

        [SoapDocumentMethod(Ns + "GetURLDownload", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string GetURLDownload(string nodePath) => (string)Invoke("GetURLDownload", new object[] { nodePath })[0];

        [SoapDocumentMethod(Ns + "GetURLUpload", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string GetURLUpload(string nodePath) => (string)Invoke("GetURLUpload", new object[] { nodePath })[0];

        [SoapDocumentMethod(Ns + "NotifyUploadByURLComplete", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public void NotifyUploadByURLComplete(string nodePath) => Invoke("NotifyUploadByURLComplete", new object[] { nodePath });

        [SoapDocumentMethod(Ns + "NotifyUploadByURLCancel", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public void NotifyUploadByURLCancel(string nodePath) => Invoke("NotifyUploadByURLCancel", new object[] { nodePath });
    }

    /// <summary>
    /// Public settable properties let the XML serializer fill a node from the response elements Id,
    /// Name and Path.
    /// </summary>
    public class FTSNode
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// One page of a node listing; Marker asks for the next page.
    /// </summary>
    public class FTSNodeEnumResponse
    {
        /// <summary>
        /// Stays null, not an empty array, if the answer has no Nodes element at all.
        /// </summary>
        public FTSNode[] Nodes { get; set; }
        public string Marker { get; set; }
    }
}
