#pragma warning disable 1591

namespace LanvoVio {
    using System;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="EDIWebServiceSoap", Namespace="http://www.comarch.com/")]
    public class EDIWebService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        /// <summary>
        /// Only the endpoint and request encoding are set here; Url is an ordinary base-class
        /// property, so a caller can point an instance elsewhere before making calls.
        /// </summary>
        public EDIWebService() {
            this.Url = "https://www.ecod.pl/webserv2/EDIservice.asmx";
            // The base class builds the writer that GetWriterForMessage wraps below with this
            // encoding and names it in the request's content type, so the request goes out in UTF-8.
            this.RequestEncoding = new System.Text.UTF8Encoding(false);
        }
        /// <summary>
        /// The SOAP serializer calls this for every outgoing request, synchronous or asynchronous,
        /// so the settings below apply to all seven operations.
        /// </summary>
        protected override System.Xml.XmlWriter GetWriterForMessage(System.Web.Services.Protocols.SoapClientMessage message, int bufferSize) // dodane żeby wysyłać w UTF8 nie Unicode
        {
            // The base writer already targets the request stream with the RequestEncoding set in
            // the constructor; it is kept and wrapped rather than replaced.
            var w = base.GetWriterForMessage(message, bufferSize);
            System.Text.Encoding utf8 = new System.Text.UTF8Encoding(false);
             // No indentation or newline rewriting means DocumentContent text is emitted without
             // added whitespace or converted line breaks. With CheckCharacters off, this wrapper
             // does not reject characters outside the XML character range, but the wrapped
             // writer's own handling still applies.
             var settings = new System.Xml.XmlWriterSettings
             {
               Encoding = utf8,
               Indent = false,
               NewLineHandling = System.Xml.NewLineHandling.None,
               CheckCharacters = false
             };
            // What the serializer writes to the returned wrapper passes into the base writer, and
            // the base writer produces the bytes on the stream.
            w = System.Xml.XmlWriter.Create(w, settings);

            return w;
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.comarch.com/Send", RequestNamespace="http://www.comarch.com/", ResponseNamespace="http://www.comarch.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetRes Send(string Name, string Password, string PartnerIln, string DocumentType, string DocumentVersion, string DocumentStandard, string DocumentTest, string ControlNumber, string DocumentContent, int Timeout) {
            // The string must equal this C# method's name, because the base class finds the SOAP
            // mapping from the attribute on the method with that name. The array order must match
            // the parameter list, since values are serialized positionally. Timeout here is the
            // parameter, not the base class property. It is written into the SOAP body as an
            // element and does not change the HTTP timeout of this client.
            object[] results = this.Invoke("Send", new object[] {
                        Name,
                        Password,
                        PartnerIln,
                        DocumentType,
                        DocumentVersion,
                        DocumentStandard,
                        DocumentTest,
                        ControlNumber,
                        DocumentContent,
                        Timeout});
            // If results[0] is null, the cast returns null rather than throwing, so callers
            // reading Res or Cnt should allow for a null RetRes.
            return ((RetRes)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginSend(string Name, string Password, string PartnerIln, string DocumentType, string DocumentVersion, string DocumentStandard, string DocumentTest, string ControlNumber, string DocumentContent, int Timeout, System.AsyncCallback callback, object asyncState) {
            // Returns without waiting for the response. The callback runs when the call completes,
            // and asyncState is handed back through the IAsyncResult's AsyncState.
            return this.BeginInvoke("Send", new object[] {
                        Name,
                        Password,
                        PartnerIln,
                        DocumentType,
                        DocumentVersion,
                        DocumentStandard,
                        DocumentTest,
                        ControlNumber,
                        DocumentContent,
                        Timeout}, callback, asyncState);
        }
        
        /// <remarks/>
        public RetRes EndSend(System.IAsyncResult asyncResult) {
            // Must receive the IAsyncResult that BeginSend returned. EndInvoke waits for
            // completion if needed and raises any fault or transport error from the call here, not
            // in BeginSend.
            object[] results = this.EndInvoke(asyncResult);
            return ((RetRes)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.comarch.com/ListPB", RequestNamespace="http://www.comarch.com/", ResponseNamespace="http://www.comarch.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetRes ListPB(string Name, string Password, string PartnerIln, string DocumentType, string DocumentVersion, string DocumentStandard, string DocumentTest, string DateFrom, string DateTo, string ItemFrom, string ItemTo, int Timeout) {
            // DateFrom, DateTo, ItemFrom and ItemTo are strings passed through untouched. This
            // class does no date or number formatting, so callers must supply text in the form the
            // service expects.
            object[] results = this.Invoke("ListPB", new object[] {
                        Name,
                        Password,
                        PartnerIln,
                        DocumentType,
                        DocumentVersion,
                        DocumentStandard,
                        DocumentTest,
                        DateFrom,
                        DateTo,
                        ItemFrom,
                        ItemTo,
                        Timeout});
            return ((RetRes)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginListPB(string Name, string Password, string PartnerIln, string DocumentType, string DocumentVersion, string DocumentStandard, string DocumentTest, string DateFrom, string DateTo, string ItemFrom, string ItemTo, int Timeout, System.AsyncCallback callback, object asyncState) {
            // The array repeats ListPB's order exactly. Swapping, for example, DateFrom and DateTo
            // here would send each value under the other's element without any error on the
            // client.
            return this.BeginInvoke("ListPB", new object[] {
                        Name,
                        Password,
                        PartnerIln,
                        DocumentType,
                        DocumentVersion,
                        DocumentStandard,
                        DocumentTest,
                        DateFrom,
                        DateTo,
                        ItemFrom,
                        ItemTo,
                        Timeout}, callback, asyncState);
        }
        
        /// <remarks/>
        public RetRes EndListPB(System.IAsyncResult asyncResult) {
            // Pairs only with BeginListPB. An IAsyncResult from a different Begin method is not
            // checked here against the operation name.
            object[] results = this.EndInvoke(asyncResult);
            return ((RetRes)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.comarch.com/ListPBEx", RequestNamespace="http://www.comarch.com/", ResponseNamespace="http://www.comarch.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetRes ListPBEx(string Name, string Password, string PartnerIln, string DocumentType, string DocumentVersion, string DocumentStandard, string DocumentTest, string DateFrom, string DateTo, string ItemFrom, string ItemTo, string OrderBy, int Timeout) {
            // Same as ListPB except that OrderBy sits between ItemTo and Timeout. Adding or moving
            // a parameter means changing both the signature and this array in step.
            object[] results = this.Invoke("ListPBEx", new object[] {
                        Name,
                        Password,
                        PartnerIln,
                        DocumentType,
                        DocumentVersion,
                        DocumentStandard,
                        DocumentTest,
                        DateFrom,
                        DateTo,
                        ItemFrom,
                        ItemTo,
                        OrderBy,
                        Timeout});
            return ((RetRes)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginListPBEx(string Name, string Password, string PartnerIln, string DocumentType, string DocumentVersion, string DocumentStandard, string DocumentTest, string DateFrom, string DateTo, string ItemFrom, string ItemTo, string OrderBy, int Timeout, System.AsyncCallback callback, object asyncState) {
            // Keeps OrderBy in the same twelfth slot as the synchronous ListPBEx, so both paths
            // produce the same request body.
            return this.BeginInvoke("ListPBEx", new object[] {
                        Name,
                        Password,
                        PartnerIln,
                        DocumentType,
                        DocumentVersion,
                        DocumentStandard,
                        DocumentTest,
                        DateFrom,
                        DateTo,
                        ItemFrom,
                        ItemTo,
                        OrderBy,
                        Timeout}, callback, asyncState);
        }
        
        /// <remarks/>
        public RetRes EndListPBEx(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((RetRes)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.comarch.com/ListMB", RequestNamespace="http://www.comarch.com/", ResponseNamespace="http://www.comarch.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetRes ListMB(string Name, string Password, string PartnerIln, string DocumentType, string DocumentVersion, string DocumentStandard, string DocumentTest, string DocumentStatus, int Timeout) {
            // DocumentStatus takes the eighth slot, where ListPB puts its date range. It is a free
            // string with no client-side check of allowed values.
            object[] results = this.Invoke("ListMB", new object[] {
                        Name,
                        Password,
                        PartnerIln,
                        DocumentType,
                        DocumentVersion,
                        DocumentStandard,
                        DocumentTest,
                        DocumentStatus,
                        Timeout});
            return ((RetRes)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginListMB(string Name, string Password, string PartnerIln, string DocumentType, string DocumentVersion, string DocumentStandard, string DocumentTest, string DocumentStatus, int Timeout, System.AsyncCallback callback, object asyncState) {
            // The argument list matches ListMB's order, followed by the callback and state, which
            // are not serialized.
            return this.BeginInvoke("ListMB", new object[] {
                        Name,
                        Password,
                        PartnerIln,
                        DocumentType,
                        DocumentVersion,
                        DocumentStandard,
                        DocumentTest,
                        DocumentStatus,
                        Timeout}, callback, asyncState);
        }
        
        /// <remarks/>
        public RetRes EndListMB(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((RetRes)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.comarch.com/Receive", RequestNamespace="http://www.comarch.com/", ResponseNamespace="http://www.comarch.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetRes Receive(string Name, string Password, string PartnerIln, string DocumentType, string TrackingId, string DocumentStandard, string ChangeDocumentStatus, int Timeout) {
            // TrackingId occupies the fifth slot, where the other document calls pass
            // DocumentVersion. The ChangeDocumentStatus argument is just a string value sent with
            // this request and does not call the method of that name.
            object[] results = this.Invoke("Receive", new object[] {
                        Name,
                        Password,
                        PartnerIln,
                        DocumentType,
                        TrackingId,
                        DocumentStandard,
                        ChangeDocumentStatus,
                        Timeout});
            return ((RetRes)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginReceive(string Name, string Password, string PartnerIln, string DocumentType, string TrackingId, string DocumentStandard, string ChangeDocumentStatus, int Timeout, System.AsyncCallback callback, object asyncState) {
            // Mirrors Receive's argument order. The result must be collected with EndReceive to
            // get the RetRes or see a failure.
            return this.BeginInvoke("Receive", new object[] {
                        Name,
                        Password,
                        PartnerIln,
                        DocumentType,
                        TrackingId,
                        DocumentStandard,
                        ChangeDocumentStatus,
                        Timeout}, callback, asyncState);
        }
        
        /// <remarks/>
        public RetRes EndReceive(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((RetRes)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.comarch.com/Relationships", RequestNamespace="http://www.comarch.com/", ResponseNamespace="http://www.comarch.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetRes Relationships(string Name, string Password, int Timeout) {
            // Only credentials and the service-side Timeout are sent. No partner or document
            // filter applies to this operation.
            object[] results = this.Invoke("Relationships", new object[] {
                        Name,
                        Password,
                        Timeout});
            return ((RetRes)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginRelationships(string Name, string Password, int Timeout, System.AsyncCallback callback, object asyncState) {
            // Three arguments in the same order as Relationships, so both forms yield identical
            // requests.
            return this.BeginInvoke("Relationships", new object[] {
                        Name,
                        Password,
                        Timeout}, callback, asyncState);
        }
        
        /// <remarks/>
        public RetRes EndRelationships(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((RetRes)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.comarch.com/ChangeDocumentStatus", RequestNamespace="http://www.comarch.com/", ResponseNamespace="http://www.comarch.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RetRes ChangeDocumentStatus(string Name, string Password, string TrackingId, string Status) {
            // Unlike the other six operations, this one carries no Timeout element. Any time limit
            // on the call comes only from the client's own HTTP settings.
            object[] results = this.Invoke("ChangeDocumentStatus", new object[] {
                        Name,
                        Password,
                        TrackingId,
                        Status});
            return ((RetRes)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginChangeDocumentStatus(string Name, string Password, string TrackingId, string Status, System.AsyncCallback callback, object asyncState) {
            // Same four-value order as ChangeDocumentStatus. TrackingId must come before Status,
            // since both are strings and a swap would not be caught.
            return this.BeginInvoke("ChangeDocumentStatus", new object[] {
                        Name,
                        Password,
                        TrackingId,
                        Status}, callback, asyncState);
        }
        
        /// <remarks/>
        public RetRes EndChangeDocumentStatus(System.IAsyncResult asyncResult) {
            // Completes BeginChangeDocumentStatus and surfaces its failures. The returned RetRes
            // has the same two-string shape as every other operation's result.
            object[] results = this.EndInvoke(asyncResult);
            return ((RetRes)(results[0]));
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.comarch.com/")]
    public class RetRes {
        
        /// <remarks/>
        public string Res;
        
        /// <remarks/>
        public string Cnt;
    }
}

#pragma warning restore 1591
