namespace Bravilio.ixreRio.SystemAgent {
    using System;
    using System.Xml.Serialization;
    

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.belnelia.com/agent")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.belnelia.com/agent", IsNullable=false)]
    public enum EncodingType {
        
        NONE,
        
        AT_0,
        
        AT_1,
    }
    
 
}
