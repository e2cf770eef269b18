using System;

namespace PrideVex.UpdatesService
{
    /// <summary>
    /// WCF contract of the update and registration web service; each operation comes as a blocking
    /// call and a Task-based one sharing the same SOAP action.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
	[global::System.ServiceModel.ServiceContractAttribute(ConfigurationName="UpdatesService.UpdatesSoap")]
    public interface UpdatesSoap
    {
        
        // CODEGEN: Generating message contract since the operation GetAdverts is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetAdverts", ReplyAction="*")]
        GetAdvertsResponse GetAdverts(GetAdvertsRequest request);
        
        // CODEGEN: Generating message contract since the operation GetAdverts is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetAdverts", ReplyAction="*")]
        global::System.Threading.Tasks.Task<GetAdvertsResponse> GetAdvertsAsync(GetAdvertsRequest request);
        
        // CODEGEN: Generating message contract since the operation GetAdvertFiles is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetAdvertFiles", ReplyAction="*")]
        GetAdvertFilesResponse GetAdvertFiles(GetAdvertFilesRequest request);
        
        // CODEGEN: Generating message contract since the operation GetAdvertFiles is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetAdvertFiles", ReplyAction="*")]
        global::System.Threading.Tasks.Task<GetAdvertFilesResponse> GetAdvertFilesAsync(GetAdvertFilesRequest request);
        
        // CODEGEN: Generating message contract since the operation GetProductLastBuild is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetProductLastBuild", ReplyAction="*")]
        GetProductLastBuildResponse GetProductLastBuild(GetProductLastBuildRequest request);
        
        // CODEGEN: Generating message contract since the operation GetProductLastBuild is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetProductLastBuild", ReplyAction="*")]
        global::System.Threading.Tasks.Task<GetProductLastBuildResponse> GetProductLastBuildAsync(GetProductLastBuildRequest request);
        
        // CODEGEN: Generating message contract since the operation GetProductBuilds is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetProductBuilds", ReplyAction="*")]
        GetProductBuildsResponse GetProductBuilds(GetProductBuildsRequest request);
        
        // CODEGEN: Generating message contract since the operation GetProductBuilds is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetProductBuilds", ReplyAction="*")]
        global::System.Threading.Tasks.Task<GetProductBuildsResponse> GetProductBuildsAsync(GetProductBuildsRequest request);
        
        // CODEGEN: Generating message contract since the operation GetDownloadsCount is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDownloadsCount", ReplyAction="*")]
        GetDownloadsCountResponse GetDownloadsCount(GetDownloadsCountRequest request);
        
        // CODEGEN: Generating message contract since the operation GetDownloadsCount is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDownloadsCount", ReplyAction="*")]
        global::System.Threading.Tasks.Task<GetDownloadsCountResponse> GetDownloadsCountAsync(GetDownloadsCountRequest request);
        
        // CODEGEN: Generating message contract since the operation UploadNewBuild is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UploadNewBuild", ReplyAction="*")]
        UploadNewBuildResponse UploadNewBuild(UploadNewBuildRequest request);
        
        // CODEGEN: Generating message contract since the operation UploadNewBuild is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UploadNewBuild", ReplyAction="*")]
        global::System.Threading.Tasks.Task<UploadNewBuildResponse> UploadNewBuildAsync(UploadNewBuildRequest request);
        
        // CODEGEN: Generating message contract since the operation GetProductUpdateType is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetProductUpdateType", ReplyAction="*")]
        GetProductUpdateTypeResponse GetProductUpdateType(GetProductUpdateTypeRequest request);
        
        // CODEGEN: Generating message contract since the operation GetProductUpdateType is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetProductUpdateType", ReplyAction="*")]
        global::System.Threading.Tasks.Task<GetProductUpdateTypeResponse> GetProductUpdateTypeAsync(GetProductUpdateTypeRequest request);
        
        // CODEGEN: Generating message contract since the operation IsBBProduct is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsBBProduct", ReplyAction="*")]
        IsBBProductResponse IsBBProduct(IsBBProductRequest request);
        
        // CODEGEN: Generating message contract since the operation IsBBProduct is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsBBProduct", ReplyAction="*")]
        global::System.Threading.Tasks.Task<IsBBProductResponse> IsBBProductAsync(IsBBProductRequest request);
        
        // CODEGEN: Generating message contract since the operation GetProductInstaller is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetProductInstaller", ReplyAction="*")]
        GetProductInstallerResponse GetProductInstaller(GetProductInstallerRequest request);
        
        // CODEGEN: Generating message contract since the operation GetProductInstaller is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetProductInstaller", ReplyAction="*")]
        global::System.Threading.Tasks.Task<GetProductInstallerResponse> GetProductInstallerAsync(GetProductInstallerRequest request);
        
        // CODEGEN: Generating message contract since the operation CheckForUpdateMsiAllVersion is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CheckForUpdateMsiAllVersion", ReplyAction="*")]
        CheckForUpdateMsiAllVersionResponse CheckForUpdateMsiAllVersion(CheckForUpdateMsiAllVersionRequest request);
        
        // CODEGEN: Generating message contract since the operation CheckForUpdateMsiAllVersion is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CheckForUpdateMsiAllVersion", ReplyAction="*")]
        global::System.Threading.Tasks.Task<CheckForUpdateMsiAllVersionResponse> CheckForUpdateMsiAllVersionAsync(CheckForUpdateMsiAllVersionRequest request);
        
        // CODEGEN: Generating message contract since the operation CheckForUpdateForDownloads is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CheckForUpdateForDownloads", ReplyAction="*")]
        CheckForUpdateForDownloadsResponse CheckForUpdateForDownloads(CheckForUpdateForDownloadsRequest request);
        
        // CODEGEN: Generating message contract since the operation CheckForUpdateForDownloads is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CheckForUpdateForDownloads", ReplyAction="*")]
        global::System.Threading.Tasks.Task<CheckForUpdateForDownloadsResponse> CheckForUpdateForDownloadsAsync(CheckForUpdateForDownloadsRequest request);
        
        // CODEGEN: Generating message contract since the operation CheckForUpdateMsi is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CheckForUpdateMsi", ReplyAction="*")]
        CheckForUpdateMsiResponse CheckForUpdateMsi(CheckForUpdateMsiRequest request);
        
        // CODEGEN: Generating message contract since the operation CheckForUpdateMsi is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CheckForUpdateMsi", ReplyAction="*")]
        global::System.Threading.Tasks.Task<CheckForUpdateMsiResponse> CheckForUpdateMsiAsync(CheckForUpdateMsiRequest request);
        
        // CODEGEN: Generating message contract since the operation CheckForUpdateMsi_VC is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CheckForUpdateMsi_VC", ReplyAction="*")]
        CheckForUpdateMsi_VCResponse CheckForUpdateMsi_VC(CheckForUpdateMsi_VCRequest request);
        
        // CODEGEN: Generating message contract since the operation CheckForUpdateMsi_VC is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CheckForUpdateMsi_VC", ReplyAction="*")]
        global::System.Threading.Tasks.Task<CheckForUpdateMsi_VCResponse> CheckForUpdateMsi_VCAsync(CheckForUpdateMsi_VCRequest request);
        
        // CODEGEN: Generating message contract since the operation CheckForUpdate_FilesList is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CheckForUpdate_FilesList", ReplyAction="*")]
        CheckForUpdate_FilesListResponse CheckForUpdate_FilesList(CheckForUpdate_FilesListRequest request);
        
        // CODEGEN: Generating message contract since the operation CheckForUpdate_FilesList is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CheckForUpdate_FilesList", ReplyAction="*")]
        global::System.Threading.Tasks.Task<CheckForUpdate_FilesListResponse> CheckForUpdate_FilesListAsync(CheckForUpdate_FilesListRequest request);
        
        // CODEGEN: Generating message contract since the operation UpdateDownloadsInfo is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UpdateDownloadsInfo", ReplyAction="*")]
        UpdateDownloadsInfoResponse UpdateDownloadsInfo(UpdateDownloadsInfoRequest request);
        
        // CODEGEN: Generating message contract since the operation UpdateDownloadsInfo is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UpdateDownloadsInfo", ReplyAction="*")]
        global::System.Threading.Tasks.Task<UpdateDownloadsInfoResponse> UpdateDownloadsInfoAsync(UpdateDownloadsInfoRequest request);
        
        // CODEGEN: Generating message contract since the operation RegisterUser is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RegisterUser", ReplyAction="*")]
        RegisterUserResponse RegisterUser(RegisterUserRequest request);
        
        // CODEGEN: Generating message contract since the operation RegisterUser is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RegisterUser", ReplyAction="*")]
        global::System.Threading.Tasks.Task<RegisterUserResponse> RegisterUserAsync(RegisterUserRequest request);
        
        // CODEGEN: Generating message contract since the operation RegisterNewUser is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RegisterNewUser", ReplyAction="*")]
        RegisterNewUserResponse RegisterNewUser(RegisterNewUserRequest request);
        
        // CODEGEN: Generating message contract since the operation RegisterNewUser is neither RPC nor document wrapped.
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RegisterNewUser", ReplyAction="*")]
        global::System.Threading.Tasks.Task<RegisterNewUserResponse> RegisterNewUserAsync(RegisterNewUserRequest request);
    }
}
