using System;
using System.Reflection;
using System.Web.Services;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using BBLogLibraryCore;

namespace FTS
{
    /// <summary>
    /// Thin wrapper over the generated service proxy. Every method logs exceptions and returns
    /// null, false, "", or FTSClientErrorCode.Exception instead of throwing, so callers must check
    /// results.
    /// </summary>
    public class FTSClient
    {
        FTSWeb.FTSWebService ftsWebService;
        
        /// <summary>
        /// Constructor - Initialize main members of FTSClient class
        /// </summary>
        public FTSClient(string FTSWebServiceURL)
        {
			// If construction throws, the error is only logged. ftsWebService may then be null, so
			// later calls fail inside their own try blocks and return default results.
			try
			{
                ftsWebService = new FTSWeb.FTSWebService();
                // A cookie container keeps the session cookie between calls, which lets later
                // calls run as the user signed in through SetLoginDetails.
                ftsWebService.CookieContainer = new System.Net.CookieContainer();
                ftsWebService.Url = FTSWebServiceURL;

                // This callback is process-wide and replaced on every construction. It accepts a
                // certificate only when there are no policy errors, and it affects every HTTPS
                // call in the process.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                    (sender, certificate, chain, sslPolicyErrors)
                        =>
                    {
                        return sslPolicyErrors == SslPolicyErrors.None;
                    });
			}
			catch (System.Exception ex)
			{
				BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
			} // catch
        }

        /// <summary>
        /// Set login credential
        /// </summary>
        /// <param name="UserName">User name</param>
        /// <param name="Password">Password</param>
        public void SetLoginDetails(String UserName, String Password)
        {
            // Credentials go to the service; failure is only logged, so a failed sign-in shows up
            // later as failing calls.
            try
            {
                ftsWebService.SetLoginDetails(UserName, Password);
            }
			catch (System.Exception ex)
			{
                BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
			} // catch
        } // SetLoginDetails

		/// <summary>
		/// Enumerate all nodes from parent
		/// </summary>
		/// <param name="parentNode">Parent node path</param>
		/// <param name="maxRes">Max number of returned nodes</param>
		/// <param name="marker">Next page marker</param>
        /// <returns>Nodes in list</returns>
        public FTSWeb.FTSNodeEnumResponse EnumNodes(String parentNode, int maxRes, String marker)
		{
			// A null result means the call failed, not that the folder is empty.
			try
			{
				return ftsWebService.EnumNodes(parentNode, maxRes, marker);
			}
			catch (System.Exception ex)
			{
                BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                return null;
			} // catch
        } // EnumNodes

        public FTSWeb.FTSNode GetNode(String nodePath)
        {
            try
            {
                return ftsWebService.GetNode(nodePath);
            }
			catch (System.Exception ex)
			{
                BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                return null;
			} // catch
        } // GetNode

        public FTSWeb.FTSNode GetNodeById(int id)
        {
            try
            {
                return ftsWebService.GetNodeById(id);
            }
			catch (System.Exception ex)
			{
                BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                return null;
			} // catch
        } // GetNodeById

        /// <summary>
        /// false may mean the service refused the request or that the call threw; these two cases
        /// cannot be told apart here.
        /// </summary>
        public Boolean CreateContainerNode(String nodePath)
        {
            try
            {
                return ftsWebService.CreateContainerNode(nodePath);
            }
			catch (System.Exception ex)
			{
                BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                return false;
			} // catch
        } // CreateContainerNode

        public Boolean DeleteNode(String nodePath)
        {
            try
            {
                return ftsWebService.DeleteNode(nodePath);
            }
			catch (System.Exception ex)
			{
                BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                return false;
			} // catch
        } // DeleteNode

        public Boolean RenameNode(String nodePath, String newName)
        {
            try
            {
                return ftsWebService.RenameNode(nodePath, newName);
            }
			catch (System.Exception ex)
			{
                BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                return false;
			} // catch
        } // RenameNode

        /// <summary>
        /// nodePath is passed by ref, so the service may return a different path in it. Callers
        /// should use the updated value for CompleteUploadFile or CancelUploadFile.
        /// </summary>
        public String StartUploadFile(ref String nodePath, String fileName, FTSClientMetadata metadata)
        {
            try
            {
                // A null metadata throws here and is caught, so the method returns "".
                return ftsWebService.StartUploadFile(ref nodePath, fileName, metadata.ToXml());
            }
            catch (System.Exception ex)
            {
                BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            } // catch

            // Reached only after an exception; "" marks failure.
            return "";
        }


        /// <summary>
        /// Update the metadata and fts:ready for the already uploaded file
        /// in the specified nodePath.
        /// 
        /// Returns a CSV token if nodePath exists and it is a file,
        /// else returns "" empty.
        /// </summary>
        /// <param name="nodePath"></param>
        /// <returns></returns>
        public String UpdateUploadFileSettings(String nodePath)
        {
            try
            {
                return ftsWebService.UpdateUploadFileSettings(nodePath);
            }
            catch (System.Exception ex)
            {
                BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                return "";
            } // catch
        }

        public FTSClientErrorCode CompleteUploadFile(String nodePath)
        {
            try
            {
                // Casts the service's code to the local enum by numeric value, so the two enums
                // must keep matching values.
                return (FTSClientErrorCode) ftsWebService.CompleteUploadFile(nodePath);
            }
			catch (System.Exception ex)
			{
				BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                // Exception is returned for client-side failures such as transport errors, so it
                // is distinct from any code the server returns.
                return FTSClientErrorCode.Exception;
			} // catch
        } // CompleteUploadFile

        public FTSClientErrorCode CancelUploadFile(String nodePath)
        {
            try
            {
                return (FTSClientErrorCode)ftsWebService.CancelUploadFile(nodePath);
            }
			catch (System.Exception ex)
			{
				BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                return FTSClientErrorCode.Exception;
			} // catch
        } // CancelUploadFile

        /// <summary>
        /// Request for a node URL for Download
        /// </summary>
        public String GetURLDownload(String nodePath)
        {
            try
            {
                return ftsWebService.GetURLDownload(nodePath);
            }
			catch (System.Exception ex)
			{
				BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
			} // catch

            // Reached only after an exception; callers should treat "" as having no link.
            return "";
        } // GetURLDownload

        /// <summary>
        /// Request a node URL for Upload
        /// </summary>
        public String GetURLUpload(String nodePath)
        {
            try
            {
                return ftsWebService.GetURLUpload(nodePath);
            }
			catch (System.Exception ex)
			{
				BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
			} // catch

            return "";
        } // GetURLUpload

        /// <summary>
        /// Notify FTS server that the Upload by URL is completed.
        /// </summary>
        /// <param name="nodePath"></param>
        public void NotifyUploadByURLComplete(String nodePath)
        {
            try
            {
                // The result is not reported back, so a failed notification is visible only in the
                // log.
                ftsWebService.NotifyUploadByURLComplete(nodePath);
            }
			catch (System.Exception ex)
			{
				BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
			} // catch
        } // NotifyUploadByURLComplete

        /// <summary>
        /// Notify FTS server that the Upload by URL is cancelled.
        /// </summary>
        /// <param name="nodePath"></param>
        public void NotifyUploadByURLCancel(String nodePath)
        {
            try
            {
                ftsWebService.NotifyUploadByURLCancel(nodePath);
            }
			catch (System.Exception ex)
			{
				BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
			} // catch
        } // NotifyUploadByURLCancel

    } // class FTSClient
} // namespace FTS
