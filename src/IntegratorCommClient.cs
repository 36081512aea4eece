/*
 * Sends one SOAP heartbeat message to an integrator web endpoint over HTTP or HTTPS and records
 * how the server certificate was judged. A caller builds the client with an encoded endpoint URL
 * and picks one message kind through a SetHeartbeatFor method. It then awaits CallIntegrator,
 * which registers a process-wide certificate callback, applies a proxy if the ini file supplies
 * one for the URL's scheme, builds the XML with BuildPostData and posts it. The certificate
 * callback and the failure path write returnCode, which callers read through ReturnCode after the
 * call. Because the message fields are instance state, the setter has to run before
 * CallIntegrator.
 */
using System;
using System.Text;
using System.Net.Http;
using TCIntegratorCommHelper.Common;
using System.Threading.Tasks;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Security;

namespace TCIntegratorCommHelper
{
    /// <summary>
    /// Client that posts heartbeat events to the integrator service.
    /// </summary>
    public class IntegratorCommClient
    {
        /// <summary>
        /// Sent as the descriptorId element of a check message: this value for process checks, the
        /// next one for service checks.
        /// </summary>
        const string PROCESS_CHECK_DESCRIPTOR_ID = "1024";
        const string SERVICE_CHECK_DESCRIPTOR_ID = "1013";
        // Certificate is considered valid if it expires within the last 7 days.
        const int GRACE_EXPIRE_PERIOD = 7;
        // XSD namespaces accepted by the integrator endpoint
        const string DEFAULT_NAMESPACE = "ii2";
        /// <summary>
        /// The last URL segment, with "Server" removed and lower-cased, is matched against these
        /// two; anything else falls back to DEFAULT_NAMESPACE.
        /// </summary>
        const string LEGACY_NAMESPACE = "ei2";

        /// <summary>
        /// Holds the decoded endpoint URL. If it is empty, CallIntegrator only logs and sends
        /// nothing; its scheme prefix also decides which proxy settings apply.
        /// </summary>
        private string integratorURL = string.Empty;
        private string appVersion = string.Empty;
        /// <summary>
        /// When true, any certificate error is accepted and reported as SuccessNoTLS, before the
        /// chain is inspected.
        /// </summary>
        private bool skipCertValidation = false;
        /// <summary>
        /// Ini file with the proxy and strict-revocation settings; when it is empty, no file is
        /// read, so no proxy is set and revocation stays non-strict.
        /// </summary>
        private string configFilePath = string.Empty;
        // heartbeat type
        private HeartbeatType heartbeatType;
        //ssn service heartbeat fields
        private string mspaSessionID = string.Empty;
        //ssn start/end heartbeat fields
        private string remoteTaskID = string.Empty;
        private bool isStartEvent = true;
        //ssn remote tech heartbeat fields
        private string techUsername = string.Empty;
        //ssn service/process check heartbeat fields
        private string serviceOrProcessName = string.Empty;
        //agent heartbeat fields
        private string serverUniqueID = string.Empty;
        /// <summary>
        /// Both are written only into the agent message, as eventType and validity.
        /// </summary>
        private int eventType = -1;
        private int eventTTL = 360;


        /// <summary>
        /// Starts as InvalidCertificate and changes only when the certificate callback runs or the
        /// post fails, so a plain http post that succeeds leaves it as it was.
        /// </summary>
        private HeartbeatResult returnCode = HeartbeatResult.InvalidCertificate;

        /// <summary>
        /// Result of the last integrator call, including certificate verification status.
        /// </summary>
        public HeartbeatResult ReturnCode
        {
            get { return returnCode; }
        }

        // Proxy
        private string proxyHTTPSUsername = string.Empty;
        private string proxyHTTPSPassword = string.Empty;
        private string proxyHTTPSHost = string.Empty;
        private int proxyHTTPSPort = 0;
        private string proxyHTTPHost = string.Empty;
        private int proxyHTTPPort = 0;
        private string proxyHTTPUsername = string.Empty;
        private string proxyHTTPPassword = string.Empty;
        /// <summary>
        /// Loaded from the ini file before the post starts, so the certificate callback, which runs
        /// during the post, sees the loaded value.
        /// </summary>
        private bool strictCertificateRevocationEnabled = false;

        /// <summary>
        /// The skip flag, the URL and the config path are set once here and reused by every
        /// CallIntegrator on this instance.
        /// </summary>
        public IntegratorCommClient(string aIntegratorURLBase64, bool bSkipCertValidation, string aConfigFilePath)
        {
            skipCertValidation = bSkipCertValidation;
            // The argument is decoded once; all later code, including the scheme tests and the
            // post target, works on the decoded text.
            integratorURL = BABase64.DecodeSpecial(aIntegratorURLBase64);

            // The version string is appended to the User-Agent header on each post.
            appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            configFilePath = aConfigFilePath;
        }

        /// <summary>
        /// Configures the integrator communication client to send an SSN agent event.
        /// </summary>
        public void SetHeartbeatForAgent(string aServerUniqueID, int anEventType, int anEventTTL)
        {
            // Each setter writes only its own fields plus heartbeatType; values left by an earlier
            // setter stay, but BuildPostData reads only those of the current type.
            serverUniqueID = aServerUniqueID;
            eventType = anEventType;
            eventTTL = anEventTTL;
            heartbeatType = HeartbeatType.Agent;
        }
        /// <summary>
        /// Configures the integrator communication client to send an SSN viewer event for an SSN session start/end.
        /// </summary>
        public void SetHeartbeatForViewerStartEndSession(string anMSPASessionID, string aRemoteTaskID, bool anIsStartEvent)
        {
            mspaSessionID = anMSPASessionID;
            remoteTaskID = aRemoteTaskID;
            isStartEvent = anIsStartEvent;
            heartbeatType = HeartbeatType.ViewerStartEndSession;
        }
        /// <summary>
        /// Configures the integrator communication client to send an SSN viewer event with the remote technician name.
        /// </summary>
        public void SetHeartbeatForViewerSendRemoteTechUser(string anMSPASessionID, string aTechName)
        {
            mspaSessionID = anMSPASessionID;
            techUsername = aTechName;
            heartbeatType = HeartbeatType.ViewerRemoteTechName;
        }
        /// <summary>
        /// Configures the integrator communication client to send an SSN viewer event for an SSN Service check.
        /// </summary>
        public void SetHeartbeatForServiceCheck(string anMSPASessionID, string aServiceName)
        {
            mspaSessionID = anMSPASessionID;
            // Service and process checks share serviceOrProcessName; only heartbeatType tells them
            // apart, and BuildPostData uses it to pick the descriptor id.
            serviceOrProcessName = aServiceName;
            heartbeatType = HeartbeatType.ServiceCheck;
        }
        /// <summary>
        /// Configures the integrator communication client to send an SSN viewer event for an SSN process check.
        /// </summary>
        public void SetHeartbeatForProcessCheck(string anMSPASessionID, string aProcessName)
        {
            mspaSessionID = anMSPASessionID;
            serviceOrProcessName = aProcessName;
            heartbeatType = HeartbeatType.ProcessCheck;
        }

        /// <summary>
        /// Post the configured heartbeat event to the integrator service.
        /// </summary>
        public async Task CallIntegrator()
        {
            //sanity check before calling the webservice
            if (integratorURL != string.Empty)
            {
                #region ssl certificate chain verification

                //sets support for TLS 1.1 and 1.2
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Check for revocation status of certificate.
                ServicePointManager.CheckCertificateRevocationList = true;
                //call back for establishing a secure connection
                RemoteCertificateValidationCallback validationCallback = delegate(object message, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
                {
                    // result starts false, so any path that does not explicitly accept the
                    // certificate refuses it.
                    bool result = false;
                    BALog.Log("Certificate Information - S=" + cert.Subject + " | I=" + cert.Issuer + " | FingerPrint=" + cert.GetCertHashString());
                    // Only an error set exactly equal to RemoteCertificateChainErrors gets the
                    // per-element inspection below. Any other set, such as a name mismatch alone
                    // or together with chain errors, falls through with result false and
                    // returnCode unchanged.
                    if (errors != SslPolicyErrors.None)
                    {
                        //for cases when there are no network/DNS related issues when validating the certificate but user still wants to skip their validation security step
                        if (skipCertValidation)
                        {
                            //report success to MSPA without certificate validation
                            //so that the startup state is SUCCESS
                            returnCode = HeartbeatResult.SuccessNoTLS;
                            BALog.Log("Warning: Certificate validation is set to skip...");
                            // Returning here skips the chain inspection, so the strict revocation
                            // setting has no effect while skipping is on.
                            return true;
                        }

                        BALog.Log("Certificate has errors...");
                        if (errors == SslPolicyErrors.RemoteCertificateChainErrors)
                        {
                            BALog.Log("Certificate has errors in certificate chain...");
                            bool chainRejected = false;

                            // Every status on every element is checked. A rejection sets
                            // chainRejected, but the loop keeps going so all statuses are still
                            // logged. returnCode is overwritten at each tolerated status, so the
                            // last one wins: a grace-period expiry followed by an
                            // offline-revocation status leaves Success, not SucessExpiredCert.
                            foreach (X509ChainElement element in chain.ChainElements)
                            {
                                BALog.Log("Element issuer name: " + element.Certificate.Issuer);
                                // When the chain's overall status list is empty, no element is
                                // examined, result stays false and the certificate is refused.
                                if (chain.ChainStatus.Length != 0)
                                {
                                    for (int cs = 0; cs < element.ChainElementStatus.Length; cs++)
                                    {
                                        BALog.Log(element.ChainElementStatus[cs].Status.ToString());
                                        // NoError alone never sets result, so a chain reported
                                        // with errors whose elements all show NoError is still
                                        // refused.
                                        if (element.ChainElementStatus[cs].Status == X509ChainStatusFlags.NoError)
                                        {
                                            //no error for this element
                                            BALog.Log("Certificate is ok...");
                                            continue;
                                        }
                                        else if (element.ChainElementStatus[cs].Status == X509ChainStatusFlags.OfflineRevocation ||
                                            element.ChainElementStatus[cs].Status == X509ChainStatusFlags.RevocationStatusUnknown)
                                        {
                                            BALog.Log("Warning: Can't verify the revocation status of the certificate...");
                                            // For extra safety, a 'strict' setting was added for the user to toggle for advanced usage.
                                            if (strictCertificateRevocationEnabled)
                                            {
                                                BALog.Log("Strict Revocation mode is enabled, the certificate is considered invalid...");
                                                returnCode = HeartbeatResult.InvalidCertificate;
                                                chainRejected = true;
                                            }
                                            else
                                            {
                                                // In non-strict mode an unknown revocation status
                                                // counts as acceptance, unless another status
                                                // rejects the chain afterwards through
                                                // chainRejected.
                                                returnCode = HeartbeatResult.Success;
                                                result = true;
                                            }

                                        }
                                        else if (element.ChainElementStatus[cs].Status == X509ChainStatusFlags.NotTimeValid)
                                        {
                                            //true if certificate is expired for a certain period of 'grace'
                                            BALog.Log("Certificate is expired...");
                                            returnCode = HeartbeatResult.InvalidCertificate;
                                            DateTime dtNotAfter = element.Certificate.NotAfter;
                                            // Example with the 7-day grace: a NotAfter 3 days ago
                                            // lies between now minus 7 days and now, so it is
                                            // accepted as SucessExpiredCert, while one 10 days ago
                                            // is rejected. A not-yet-valid certificate has
                                            // NotAfter in the future, fails the second test and is
                                            // rejected.
                                            DateTime CheckBackwardsDt = DateTime.Now - TimeSpan.FromDays(GRACE_EXPIRE_PERIOD);
                                            if (dtNotAfter > CheckBackwardsDt && dtNotAfter < DateTime.Now)
                                            {
                                                //if cert expire within 7 days in pass -- still valid
                                                BALog.Log("Certificate is within grace period...");
                                                returnCode = HeartbeatResult.SucessExpiredCert;
                                                result = true;
                                            }
                                            else
                                            {
                                                chainRejected = true;
                                            }
                                        }
                                        else if (element.ChainElementStatus[cs].Status == X509ChainStatusFlags.Revoked)
                                        {
                                            //a revoked certificate is not accepted
                                            BALog.Log("Certificate is revoked...");
                                            chainRejected = true;
                                            continue;
                                        }
                                        else
                                        {
                                            BALog.Log("Other certificate error: " + element.ChainElementStatus[cs].Status.ToString());
                                            chainRejected = true;
                                            continue;
                                        }
                                    }
                                }
                            }

                            // Applied after the loop so that a rejection from any element
                            // overrides an earlier acceptance, for example a revoked element after
                            // a tolerated offline-revocation one.
                            if (chainRejected)
                            {
                                //any error in the chain that is not tolerated makes the whole chain invalid
                                result = false;
                                returnCode = HeartbeatResult.InvalidCertificate;
                            }
                        }
                    }
                    else
                    {
                        //no errors at all... return true
                        result = true;
                        returnCode = HeartbeatResult.Success;
                    }

                    return result;
                };
                // Added for this call alone and removed when it ends, so no earlier client's delegate runs.
                ServicePointManager.ServerCertificateValidationCallback += validationCallback;
                #endregion

                // Declared outside the try so the catch block can log the status code when the
                // failure came from EnsureSuccessStatusCode.
                HttpResponseMessage response = null;
                WebProxy proxy = null;
                HttpClientHandler clientHandler = new HttpClientHandler();
                // The handler calls only its own callback, so it hands on to the delegate above. Mono's
                // TLS layer gives a chain whose elements hold no status, which the delegate reads: the
                // chain is built again from the same certificates, with revocation checked by default.
                clientHandler.ServerCertificateCustomValidationCallback = (request, cert, chain, errors) =>
                {
                    X509Chain statusChain = new X509Chain();
                    foreach (X509ChainElement element in chain.ChainElements)
                    {
                        statusChain.ChainPolicy.ExtraStore.Add(element.Certificate);
                    }
                    // The return value of Build is ignored; only the per-element statuses it fills
                    // matter to the delegate. The errors flags from the handler are passed on
                    // unchanged.
                    statusChain.Build(cert);
                    // Invokes every delegate currently registered on ServicePointManager; for a
                    // multicast delegate the result is the value returned by the last one invoked.
                    return ServicePointManager.ServerCertificateValidationCallback(request, cert, statusChain, errors);
                };
                HttpClient client = new HttpClient(clientHandler);
                //by default close connection after each call
                client.DefaultRequestHeaders.ConnectionClose = true;
                //set the user agent so that the webservice knows this is an agent request
                string userAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; compatible) MSPAnywhere/" + appVersion;
                client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);

                // Loading here, after the callback is registered but before the post, is what sets
                // strictCertificateRevocationEnabled for this call.
                if (LoadSettingsFromConfigFile())
                {
                    //constructing the proxy URL used when creating a new WebProxy(...)
                    StringBuilder strProxyUri = new StringBuilder();
                    strProxyUri.Append("http://");
                    bool usingHttpsProxy = false;
                    if (integratorURL.StartsWith("https://"))
                    {
                        usingHttpsProxy = true;
                        strProxyUri.Append(proxyHTTPSHost);
                        strProxyUri.Append(":");
                        strProxyUri.Append(proxyHTTPSPort);
                    }
                    else if(integratorURL.StartsWith("http://"))
                    {
                        strProxyUri.Append(proxyHTTPHost);
                        strProxyUri.Append(":");
                        strProxyUri.Append(proxyHTTPPort);
                    }
                    BALog.Log("URL - " + strProxyUri.ToString());

                    proxy = null;

                    //init to null
                    System.Net.ICredentials normalCredentials = null;
                    //checking username and password and adding credentials
                    if (usingHttpsProxy)
                    {
                        // Credentials are added only when a username is set; the password is
                        // passed as given, even if it is empty.
                        if (!string.IsNullOrEmpty(proxyHTTPSUsername))
                        {
                            try
                            {
                                normalCredentials = new NetworkCredential(proxyHTTPSUsername, proxyHTTPSPassword);
                                BALog.Log("Added credentials for proxy HTTPS...");
                            }
                            catch (Exception exp)
                            {
                                BALog.Log("Exception setting credentials for https with error - " + exp.Message);
                                //ignore exception and still post the data with all other settings
                            }
                        }
                    }
                    //checking username and password and adding credentials
                    else
                    {
                        if (!string.IsNullOrEmpty(proxyHTTPUsername))
                        {
                            try
                            {
                                normalCredentials = new NetworkCredential(proxyHTTPUsername, proxyHTTPPassword);
                                BALog.Log("Added credentials for proxy HTTP...");
                            }
                            catch (Exception exp)
                            {
                                BALog.Log("Exception setting credentials for http with error - " + exp.Message);
                                //ignore exception and still post the data with all other settings
                            }
                        }
                    }
                    //if valid credentials were added then change the default WebProxy for the HTTPClient to use those credentials
                    if (normalCredentials != null)
                    {
                        //proxy with authentication
                        proxy = new WebProxy(strProxyUri.ToString(),
                                            true,
                                            null,
                                            normalCredentials);
                    }
                    else
                    {
                        //proxy without authentication
                        proxy = new WebProxy(strProxyUri.ToString());
                    }
                    BALog.Log("Full Proxy URL - " + proxy.Address?.ToString());
                    //apply the proxy to the client handler
                    clientHandler.Proxy = proxy;
                    BALog.Log("Added Proxy Settings to request...");
                }
                else
                {
                    // With no Proxy assigned, the handler keeps its default proxy behaviour.
                    BALog.Log("No proxy settings found, using system network default settings...");
                }

                try
                {
                    string xmlStr = "";
                    // Use correct XSD namespace, include backward compatibility, and validate XSD matches target URL
                    string[] trailingEndPoint = integratorURL.Split('/');
                    string endpointServer = trailingEndPoint[trailingEndPoint.Length - 1];
                    endpointServer = endpointServer.Replace("Server", string.Empty).ToLower();
                    if (endpointServer == string.Empty || (endpointServer != DEFAULT_NAMESPACE && endpointServer != LEGACY_NAMESPACE))
                    {
                        endpointServer = DEFAULT_NAMESPACE;
                    }

                    // An unrecognised heartbeat type yields an empty string, which is still
                    // posted.
                    xmlStr = BuildPostData(endpointServer);

                    BALog.Log("Posting to url - " + integratorURL);
                    BALog.Log("Posting data with " + xmlStr.Length.ToString() + " bytes...");
                    BALog.Log("UserAgent - " + client.DefaultRequestHeaders.UserAgent.ToString());
                    StringContent payload = new StringContent(xmlStr, System.Text.Encoding.UTF8, "text/xml"); 
                    // A network failure, a TLS failure or a refused certificate makes this throw,
                    // and control goes to the catch.
                    response = await client.PostAsync(integratorURL, payload);

                    string responseContent = await response.Content.ReadAsStringAsync();
                    BALog.Log("HTTPCode: " + response.StatusCode.ToString());
                    BALog.Log("Response - " + responseContent);
                    // Checked only after the body is read and logged, so the content of a non-2xx
                    // reply still reaches the log before the exception moves control to the catch.
                    response.EnsureSuccessStatusCode();
                }
                catch (Exception exp)
                {
                    if(response != null)
                        BALog.Log("Failed to post data with HttpStatusCode - " + response.StatusCode.ToString());

                    if (exp != null)
                        BALog.Log("Failed to post with exception - " + exp.ToString());

                    // Overwrites whatever the certificate callback recorded, so a refused
                    // certificate, which makes the post throw, ends as FailedWithException rather
                    // than InvalidCertificate.
                    returnCode = HeartbeatResult.FailedWithException;
                }
                finally
                {
                    clientHandler.Dispose();
                    client.Dispose();
                    // Removes the same delegate instance that was added, taking it off the
                    // process-wide list even when the post threw.
                    ServicePointManager.ServerCertificateValidationCallback -= validationCallback;
                }
            }
            else
            {
                BALog.Log("Invalid data...cannot communicate with integrator...");
            }
        }

        /// <summary>
        /// Builds the SOAP text for the current heartbeatType with a #namespace# placeholder, which
        /// is replaced at the end by the argument. Text fields go through SecurityElement.Escape,
        /// so characters such as &lt; and &amp; become entities, while numbers, booleans and the
        /// timestamp are written directly. The agent message uses the SOAP 1.2 envelope namespace
        /// and the other messages use SOAP 1.1.
        /// </summary>
        private string BuildPostData(string nameSpace)
        {
            StringBuilder postStrBuilder = new StringBuilder();
            if (heartbeatType == HeartbeatType.Agent)
            {
                BALog.Log("Preparing agent heartbeat...");
                postStrBuilder.Append("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:#namespace#=\"http://#namespace#.nobj.vendor.example/\">\r\n");
                postStrBuilder.Append("   <soap:Header/>\r\n<soap:Body>\r\n<#namespace#:mspaHeartbeat>\r\n");//open tag
                postStrBuilder.Append("         <#namespace#:uuid>" + SecurityElement.Escape(serverUniqueID) + "</#namespace#:uuid>\r\n");
                postStrBuilder.Append("         <#namespace#:eventType>" + eventType.ToString() + "</#namespace#:eventType>\r\n");
                postStrBuilder.Append("         <#namespace#:validity>" + eventTTL.ToString() + "</#namespace#:validity>\r\n");
                postStrBuilder.Append("      </#namespace#:mspaHeartbeat>\r\n");
                postStrBuilder.Append("   </soap:Body>\r\n");
                postStrBuilder.Append("   </soap:Envelope>");
            }
            else if (heartbeatType == HeartbeatType.ViewerStartEndSession)
            {
                BALog.Log("Preparing viewer start/end session event...");
                // Local time with its UTC offset through zzz (ending, for example, in +02:00),
                // formatted with invariant info so the current culture cannot change the
                // separators.
                DateTime dt = DateTime.Now;
                string timeStampStrSoap = dt.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                postStrBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                postStrBuilder.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:#namespace#=\"http://#namespace#.nobj.vendor.example/\">");
                postStrBuilder.AppendLine("<soapenv:Header/>");
                postStrBuilder.AppendLine("<soapenv:Body>");
                postStrBuilder.AppendLine("<#namespace#:remoteControlMSPAStartEndTimeSubmit>");
                postStrBuilder.AppendLine("<#namespace#:mspaSessionID>" + SecurityElement.Escape(mspaSessionID) + "</#namespace#:mspaSessionID>");
                postStrBuilder.AppendLine("<#namespace#:remoteControlTaskId>" + SecurityElement.Escape(remoteTaskID) + "</#namespace#:remoteControlTaskId>");
                postStrBuilder.AppendLine("<#namespace#:isStart>" + (isStartEvent == true ? "true" : "false") + "</#namespace#:isStart>");
                postStrBuilder.AppendLine("<#namespace#:startOrEndTime>" + timeStampStrSoap + "</#namespace#:startOrEndTime>");
                postStrBuilder.AppendLine("</#namespace#:remoteControlMSPAStartEndTimeSubmit>");
                postStrBuilder.Append("</soapenv:Body>\r\n");
                postStrBuilder.Append("</soapenv:Envelope>");
            }
            else if(heartbeatType == HeartbeatType.ViewerRemoteTechName)
            {
                BALog.Log("Preparing viewer remote tech...");
                postStrBuilder.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:#namespace#=\"http://#namespace#.nobj.vendor.example/\">");
                postStrBuilder.AppendLine("<soapenv:Header/>");
                postStrBuilder.AppendLine("<soapenv:Body>");
                postStrBuilder.AppendLine("<#namespace#:recordRemoteUserName>");
                postStrBuilder.AppendLine("<#namespace#:mspaSessionID>" + SecurityElement.Escape(mspaSessionID) + "</#namespace#:mspaSessionID>");
                postStrBuilder.AppendLine("<#namespace#:remoteUserName>" + SecurityElement.Escape(techUsername) + "</#namespace#:remoteUserName>");
                postStrBuilder.AppendLine("</#namespace#:recordRemoteUserName>");
                postStrBuilder.AppendLine("</soapenv:Body>");
                postStrBuilder.AppendLine("</soapenv:Envelope>");
            }
            else if (heartbeatType == HeartbeatType.ServiceCheck || heartbeatType == HeartbeatType.ProcessCheck)
            {
                if (heartbeatType == HeartbeatType.ServiceCheck)
                {
                    BALog.Log("Preparing viewer service check...");
                }
                else
                {
                    BALog.Log("Preparing viewer process check...");
                }
                postStrBuilder.AppendLine("<?xml version=\"1.0\"?>");
                postStrBuilder.AppendLine("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
                postStrBuilder.AppendLine("<SOAP-ENV:Body>");
                postStrBuilder.AppendLine("<remoteControlMSPACheckSubmit xmlns=\"http://#namespace#.nobj.vendor.example/\">");
                postStrBuilder.AppendLine("<mspaSessionID>" + SecurityElement.Escape(mspaSessionID) + "</mspaSessionID>");
                // Check messages always send task id 0 and action Add. Their element names carry
                // no prefix because the default xmlns on the request element supplies the
                // namespace.
                postStrBuilder.AppendLine("<remoteControlTaskId>0</remoteControlTaskId>");
                postStrBuilder.AppendLine("<name>" + SecurityElement.Escape(serviceOrProcessName) +"</name>");
                postStrBuilder.AppendLine("<descriptorId>" + (heartbeatType == HeartbeatType.ServiceCheck ? SERVICE_CHECK_DESCRIPTOR_ID : PROCESS_CHECK_DESCRIPTOR_ID)+ "</descriptorId>");
                postStrBuilder.AppendLine("<action>Add</action>");
                postStrBuilder.AppendLine("</remoteControlMSPACheckSubmit>");
                postStrBuilder.AppendLine("</SOAP-ENV:Body>");
                postStrBuilder.AppendLine("</SOAP-ENV:Envelope>");
            }
            else
            {
                // Nothing is appended, so the returned string is empty.
                BALog.Log("Unknow heartbeat type, doing nothing...");
            }

            // One Replace covers every placeholder at once: prefixes, element names and the xmlns
            // URI.
            postStrBuilder.Replace("#namespace#", nameSpace); //Must be lower case to work properly (some sort of soap/IIS bug)
            return postStrBuilder.ToString();
        }

        /// <summary>
        /// Load settings from config.ini file.
        /// </summary>
        /// <returns>true if valid proxy settings for the URL's scheme were found|false if none were found</returns>
        private bool LoadSettingsFromConfigFile()
        {
            // Returns true only when the endpoint's scheme has both a non-empty host and a
            // positive port; the settings are copied into the fields even when it returns false.
            bool bProxySettingsFound = false;

            // HTTPS proxy - config.ini settings
            if (!string.IsNullOrEmpty(configFilePath))
            {
                BAClientIni.Instance.LoadConfigurationFromFile(configFilePath); //pass in full path
                
                // https proxy settings
                proxyHTTPSUsername = BAClientIni.Instance.HTTPSProxyUsername;
                proxyHTTPSPassword = BAClientIni.Instance.HTTPSProxyPass;
                proxyHTTPSHost = BAClientIni.Instance.HTTPSProxy;
                proxyHTTPSPort = BAClientIni.Instance.HTTPSProxyPort;

                // http proxy settings
                proxyHTTPUsername = BAClientIni.Instance.HTTPProxyUsername;
                proxyHTTPPassword = BAClientIni.Instance.HTTPProxyPass;
                proxyHTTPHost = BAClientIni.Instance.HTTPProxy;
                proxyHTTPPort = BAClientIni.Instance.HTTPProxyPort;

                strictCertificateRevocationEnabled = BAClientIni.Instance.StrictCertificateRevocationEnabled;
                BALog.Log("Strict Revocation - " + strictCertificateRevocationEnabled.ToString());

                // Example: an https endpoint with an HTTPS host but port 0 gives false, so no
                // proxy is used even when the HTTP proxy settings are complete. These scheme tests
                // match the ones in CallIntegrator.
                if ((integratorURL.StartsWith("https://") && !string.IsNullOrEmpty(proxyHTTPSHost) && proxyHTTPSPort > 0) || (integratorURL.StartsWith("http://") && !string.IsNullOrEmpty(proxyHTTPHost) && proxyHTTPPort > 0))
                {
                    BALog.Log("HTTPHost - " + proxyHTTPHost);
                    BALog.Log("HTTPPort - " + proxyHTTPPort.ToString());
                    BALog.Log("HTTPSHost - " + proxyHTTPSHost);
                    BALog.Log("HTTPSPort - " + proxyHTTPSPort.ToString());
                    bProxySettingsFound = true;
                }
            }

            return bProxySettingsFound;
        }
    }
}
