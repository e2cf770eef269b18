namespace PrideVex.UpdatesService {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public class CheckForUpdateMsi_VCRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string appXML;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string productName;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public string quality;
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=3)]
        public int buildsCount;
        
        public CheckForUpdateMsi_VCRequestBody() {
        }
        
        public CheckForUpdateMsi_VCRequestBody(string appXML, string productName, string quality, int buildsCount) {
            this.appXML = appXML;
            this.productName = productName;
            this.quality = quality;
            this.buildsCount = buildsCount;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public class CheckForUpdate_FilesListRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string appXML;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string productName;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public string quality;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=3)]
        public FileDetails[] clientFiles;
        
        public CheckForUpdate_FilesListRequestBody() {
        }
        
        public CheckForUpdate_FilesListRequestBody(string appXML, string productName, string quality, FileDetails[] clientFiles) {
            this.appXML = appXML;
            this.productName = productName;
            this.quality = quality;
            this.clientFiles = clientFiles;
        }
    }
}
