/*
 * Validates a card-terminal transaction request and turns it into a semicolon-separated list of
 * name:value pairs. It then runs a separate interop executable with that list as its arguments and
 * converts the program's JSON reply into an XML-serialized EMVStreamResponse. A caller either sets
 * the public properties and calls sendData(), or passes every field to the long sendData overload,
 * which stores them first; both routes go through Init, then checkData, getJsonRequest and the
 * response parsers. All fields are shared state across those steps, and initialize clears them
 * after each completed run. The exception is the card-track data, which is kept for the next call
 * when keepCardDevice was set. Error replies may come from result and signature files that the
 * executable leaves in its folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml.Schema;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace PELNODEX.EMV.InteropStream
{
    /// <summary>
    /// Parameters to make EMVStreamRequest
    /// </summary>
    [Serializable]
    [ProgId("PELNODEX.EMV.InteropStream.EMVStreamRequest")]
    [Guid("B19233F7-7F34-4741-9E4A-D38F8787D868")]
    [ComVisible(true)]
    public class EMVStreamRequest
    {
        #region Campos/Propiedades

        /// <summary>
        /// Tipo de transacción a ejecutar.
        /// campo Obligatorio
        /// STRING [20].
        /// </summary>
        public string transactionType { get; set; }

        /// <summary>
        /// Identificador de terminal asociado al comercio.
        /// campo Obligatorio
        /// STRING [8].
        /// </summary>
        public string terminalId { get; set; }

        /// <summary>
        /// Tarjeta de credito a utilizar, o id de la cuenta a
        /// transferir en caso de que sea reembolso.
        /// campo Obligatorio para ingreso manual.
        /// STRING [16]
        /// </summary>
        public string accountNumber { get; set; }

        /// <summary>
        /// Fecha de expiración de la tarjeta.
        /// formato yyMM.
        /// campo Obligatorio para ingreso manual.
        /// STRING [4]
        /// </summary>
        public string expirationDate { get; set; }

        /// <summary>
        /// Modo de ingreso de la tarjeta (MNL, MSE, OTP).
        /// </summary>
        public string entryMode { get; set; }

        /// <summary>
        /// Código OTP.
        /// </summary>
        public string otpCode { get; set; }

        /// <summary>
        /// PIN del código OTP.
        /// </summary>
        public string otpPinCode { get; set; }

        /// <summary>
        /// Código de seguridad de la tarjeta.
        /// </summary>
        public string securityCode { get; set; }

        /// <summary>
        /// Indica si se ingreso código de seguridad.
        /// </summary>
        public string securityCodeEntry { get; set; }

        /// <summary>
        /// Respuesta de la validación de seguridad.
        /// </summary>
        public string securityValidationResponse { get; set; }

        /// <summary>
        /// Entrada AVS.
        /// </summary>
        public string avsEntry { get; set; }

        /// <summary>
        /// Código postal.
        /// </summary>
        public string postalCode { get; set; }

        /// <summary>
        /// Dirección.
        /// </summary>
        public string address { get; set; }

        /// <summary>
        /// Monto total de la transaccion.
        /// </summary>
        public string totalAmount { get; set; }

        /// <summary>
        /// Monto de impuesto.
        /// </summary>
        public string taxAmount { get; set; }

        /// <summary>
        /// Monto de propina.
        /// </summary>
        public string tipAmount { get; set; }

        /// <summary>
        /// Monto de efectivo.
        /// </summary>
        public string cashAmount { get; set; }

        /// <summary>
        /// Código original para un reverso.
        /// campo Obligatorio en caso de ser reverso.
        /// STRING [12].
        /// </summary>
        public string invoice { get; set; }

        /// <summary>
        /// Moneda en la que se ejecuta la transacción.
        /// campo Obligatorio para transacciones de pago.
        /// STRING 3.
        /// Valores .
        /// 0 = COP
        /// 1 = USD
        /// </summary>
        public string currency { get; set; }

        /// <summary>
        /// Tipo de pago.
        /// campo Obligatorio para transacciones de pago.
        /// STRING 20.
        /// Valores:
        /// CASH = Efectivo
        /// DEPOSIT =  Deposito
        /// CHECK = Cheque
        /// </summary>
        public string paymentType { get; set; }

        /// <summary>
        /// Código de la operación.
        /// campo Obligatorio para transacciones de pago.
        /// STRING 20.
        /// </summary>
        public string remittanceCode { get; set; }

        /// <summary>
        /// Código de cliente.
        /// campo Obligatorio para transacciones de pago.
        /// STRING 20.
        /// </summary>
        public string clientId { get; set; }

        /// <summary>
        /// Codigo de plan de puntos del comercio
        /// campo Obligatorio para transacciones de puntos.
        /// STRING 20.
        /// </summary>
        public string pointsPlan { get; set; }

        /// <summary>
        /// Plan de cuotas a utilizar 
        /// campo obligatorio para transacciones de cuotas.
        /// STRING 2
        /// </summary>
        public string paymentPlan { get; set; }

        /// <summary>
        /// Numero de cuotas a utilizar 
        /// campo obligatorio para transacciones de cuotas.
        /// STRING 2
        /// </summary>
        public string paymentPlanTerm { get; set; }

        /// <summary>
        /// Tipo de cuenta. 0 Ahorro,1 Corrientes,2 De Crédito
        /// campo obligatorio para transacciones debito desintegrado.
        /// STRING 1
        /// </summary>
        public string debitAccountType { get; set; }

        /// <summary>
        /// identificador del cajero del POS.
        /// campo Obligatorio para comercio que necesite caja.
        /// STRING 20.
        /// </summary>
        public string cashier { get; set; }

        /// <summary>
        /// identificador de caja del POS.
        /// campo Obligatorio para comercio que necesite caja.
        /// STRING 20.
        /// </summary>
        public string till { get; set; }

        /// <summary>
        /// Número de celular
        /// campo obligatorio para recargas.
        /// STRING 20.
        /// </summary>
        public string phoneNumber { get; set; }

        /// <summary>
        /// Código de operador celular
        /// campo obligatorio para recargas.
        /// STRING 20.
        /// </summary>
        public string agreementType { get; set; }

        /// <summary>
        /// Código de convenio de la recarga.
        /// campo obligatorio para recargas.
        /// STRING 20.
        /// </summary>
        public string carrierId { get; set; }

        /// <summary>
        /// Codigo de O.E.V (transaccion salida)
        /// campo obligatorio para transacciones por integrado.
        /// </summary>
        public string ECI { get; set; }

        /// <summary>
        /// Varlor que indica la respuesta del red braso
        /// frente a la autenticación 3DS.
        /// Viene desde el directorio del adquirente
        /// campo obligatorio para transacciones por integrado.
        /// </summary>
        public string CAVV { get; set; }

        /// <summary>
        /// Código que provee el comercio para identificar la transaccion del comercio
        /// Obligatorio para transacciones por integrado
        /// </summary>
        public string XID { get; set; }

        /// <summary>
        /// Identificador de movimiento (terminal).
        /// campo optativo.
        /// STRING.
        /// </summary>
        public string orderNumber { get; set; }

        /// <summary>
        /// Identificador de la orden.
        /// campo optativo.
        /// </summary>
        public string orderId { get; set; }

        #endregion

        #region campos Response

        /// <summary>
        /// Parametro de respuesta de transaccion.
        /// STRING 8.
        /// </summary>
        public string authorizationNumber { get; set; }

        /// <summary>
        /// Numero de referencia de transaccion.
        /// STRING 16.
        /// </summary>
        public string referenceNumber { get; set; }

        #endregion

        #region campos segunda fase

        /// <summary>
        /// Trace Number (field 11).
        /// A unique number that identifies
        /// a transaccion.
        /// STRING 6.
        /// </summary>
        public string systemTraceNumber { get; set; }

        /// <summary>
        /// Transaction id.
        /// Unique identifier for an onscreen transaction.
        /// STRING 16.
        /// </summary>
        public string transactionId { get; set; }

        /// <summary>
        /// Fecha local original de una transaccion.
        /// STRING 8.
        /// </summary>
        public string localDate { get; set; }

        /// <summary>
        /// Hora local original de una transaccion.
        /// STRING 6.
        /// </summary>
        public string localTime { get; set; }
        #endregion

        /// <summary>
        /// When true, the built request carries keepCardDevice:ON, and after a completed run Init
        /// hands the XML result to saveDataNextTRN so track and PIN data from a VERIFY_CARD reply
        /// are kept for the next transaction. initialize resets it to false at the end of each
        /// completed run, so it applies to one call only; its value at that moment also decides
        /// whether the card fields and transactionType are cleared.
        /// </summary>
        public bool keepCardDevice { get; set; }
        /// <summary>
        /// The private card fields from here to pinBlock are filled only by saveDataNextTRN from a
        /// VERIFY_CARD reply. manualentry reads track2, keyLabel and rTrnInputType to choose MSE
        /// entry, and getJsonRequest appends each non-empty one for SALE, REFUND, PAYMENT,
        /// PAYMENT_PLAN and POINTS. initialize clears them only when keepCardDevice is false at the
        /// time it runs.
        /// </summary>
        string track1 { get; set; }

        string track2 { get; set; }

        string keyLabel { get; set; }

        string appLabel { get; set; }

        string serviceCode { get; set; }

        /// <summary>
        /// One of the three values manualentry needs before it picks MSE entry. For a reply with
        /// input type 3, saveDataNextTRN copies only pinBlock and accType, so this field and the
        /// track fields keep whatever they held before that reply.
        /// </summary>
        string rTrnInputType { get; set; }
        string accType { get; set; }

        string pinBlock { get; set; }
        /// <summary>
        /// Added to most request strings only when it differs from the empty string, so the default
        /// "" set by initialize leaves the pair out entirely rather than sending "clientEmail:;".
        /// </summary>
        public string clientEmail { get; set; }

        /// <summary>
        /// Must be non-empty for checkRegisterNIT to pass and is written as the final pair of a
        /// REGISTER_NIT request, after the invoice.
        /// </summary>
        public string NITSelected { get; set; }

        public string PPCommunicationType { get; set; }

        public string cnb_messageLine1 { get; set; }

        public string cnb_messageLine2 { get; set; }

        public bool? cnb_enableMSReader { get; set; }

        public bool? cnb_enableKeyPad { get; set; }

        public bool? cnb_requiresPIN { get; set; }

        public bool? cnb_maskPan { get; set; }

        public int? cnb_dukptIndex { get; set; }

        public int? cnb_masterkeyIndex { get; set; }

        public string cnb_workingKey { get; set; }

        /// <summary>
        /// Replaced with a new LogActivity by initialize and again by DoStreamRequest. Init writes
        /// the executable path through it before every launch and logs parameter errors, and ToXML
        /// logs serializer failures through it.
        /// </summary>
        private LogActivity Log = null;

        /// <summary>
        /// Written by checkData and by manualentry and checkOTP, and read only through getaccstat.
        /// checkData resets it to false at its start, but initialize does not touch it, so after
        /// sendData returns it still holds the value computed for that call.
        /// </summary>
        private bool noacc;

        /// <summary>
        /// Folder of the interop executable and of the transactionResult.dat and tempSignature.dat
        /// files read by getResultWhenError and jsonToObject. Init overwrites it from the registry
        /// before each launch, and initialize empties it after a completed run.
        /// </summary>
        string path;

        /// <summary>
        /// Holds whether the child process exited within the timeout. Init branches on it right
        /// after WaitForExit, and initialize clears it along with the two other flags.
        /// </summary>
        private volatile bool procesFinish = false;
        private volatile bool startThread = false;
        private volatile bool stopThread = false;

        /// <summary>
        /// Optional list serialized by SetTerminals and appended only to SALE requests. initialize
        /// replaces it with a wrapper around an empty list after each completed run, so a caller
        /// must fill it again before every SALE that needs it.
        /// </summary>
        public TerminalRequest Terminals { get; set; }

        /// <summary>
        /// This is the Windows registry key that holds machine-wide environment variables. Init
        /// reads two values from it on every call: EMV_TIME, the wait timeout in milliseconds, with
        /// default 120000, and ACOPLE_EMV_DIR, the executable folder, which defaults to the folder
        /// of this assembly.
        /// </summary>
        private const string registerPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        #region constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public EMVStreamRequest(string path)
        {
            // initialize empties path, so the argument has to be stored after that call or it
            // would be wiped. Init still replaces the field from the registry before launching, so
            // the value given here matters only to code that reads path earlier.
            initialize();
            this.path = path;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public EMVStreamRequest()
        {
            // Starts every property at its default: strings as "", the four amount fields as "0",
            // the nullable reader options as null, and Terminals as a wrapper around an empty
            // list.
            initialize();
        }

        /// <summary>
        /// Metodo que acepta como parametros cada 
        /// campo y los convierte para enviar.
        /// </summary>
        /// <param name='transactionType'>
        /// Tipo de transaccion a ejecutar.
        /// Campo obligatorio.
        /// </param>
        /// <param name='terminalId'>
        /// Identificador de terminal asociado al comercio.
        /// Campo obligatorio.
        /// </param>
        /// <param name='accountNumber'>
        /// Tarjeta de credito a utilizar, o id de la cuenta a
        /// transferir en caso de que sea reembolso.
        /// Obligatorio para ingreso manual.
        /// </param>
        /// <param name='expirationDate'>
        /// Fecha de expiración de la tarjeta.
        /// formato yyMM.
        /// Obligatorio para ingreso manual.
        /// </param>
        /// <param name='invoice'>
        /// Codigo original para un reverso.
        /// Obligatorio en caso de ser reverso.
        /// </param>
        /// <param name='currency'>
        /// Moneda en la que se ejecuta la transaccion.
        /// Obligatorio para transacciones de pago.
        /// Valores .
        /// 0 = COP
        /// 1 = USD
        /// </param>
        /// <param name="paymentType">
        /// Tipo de pago.
        /// Obligatorio para transacciones de pago.
        /// Valores:
        /// CASH = Efectivo
        /// DEPOSIT =  Deposito
        /// CHECK = Cheque
        /// </param>
        /// <param name="remittanceCode">
        /// Código de la operación.
        /// Obligatorio para transacciones de pago.
        /// </param>
        /// <param name="clientId">
        /// Código de cliente.
        /// Obligatorio para transacciones de pago.
        /// </param>
        /// <param name="pointsPlan">
        /// Código de plan de puntos del comercio
        /// Obligatorio para transacciones de puntos.
        /// </param>
        /// <param name="paymentPlan">
        /// Plan de cuotas a utilizar
        /// Obligatorio para transacciones de cuotas.
        /// </param>
        /// <param name="paymentPlanTerm">
        /// Numero de cuotas a utilizar
        /// Obligatorio para transacciones de cuotas.
        /// </param>
        /// <param name="debitAccountType">
        /// Tipo de cuenta 0 Ahorro 1 Corrientes 2 De Crédito
        /// Obligatorio en caso de ser debito transaccion debito desintegrado.
        /// </param>
        /// <param name="cashier">
        /// Cajero que hace la transaccion.
        /// campo optativo para comercios que lo solicitan.
        /// STRING 20.
        /// </param>
        /// <param name="till">
        /// Caja en la que se hace la transaccion.
        /// campo optativo para comercios que lo solicitan.
        /// STRING 20.
        /// </param>
        /// <param name='phoneNumber'>
        /// Número de celular.
        /// Obligatorio para recargas.
        /// </param>
        /// <param name='agreementType'>
        /// Código de operador celular.
        /// Obligatoria para recargas.
        /// </param>
        /// <param name='carrierId'>
        /// Código de convenio de la recarga.
        /// Obligatoria para recargas.
        /// </param>
        ///  <param name='orderNumber'>
        /// Identificador del movimiento (terminal)
        /// campo optativo
        /// STRING 25
        /// </param>
        ///  <param name='ECI'>
        /// Codigo de O.E.V (transaccion salida)
        /// Campo obligatorio para transaccciones por integrado 
        /// </param>
        ///  <param name='CAVV'>
        /// Codigo de autenticacion tarjeta haba habiente 
        /// Campo obligatorio para transaccciones por integrado 
        /// </param>
        ///  <param name='XID'>
        /// Codigo de autenticacion de transacción web 
        /// Campo obligatorio para transaccciones por integrado 
        /// </param>
        public string sendData(string transactionType, string terminalId, string accountNumber,
            string expirationDate, string otpCd, string OtpPn, string securityCode, string avsEntry,
            string postalCode, string address, string totalAmount, string taxAmount, string tipAmount,
            string cashAmount, string invoice, string currency, string paymentType, string remittanceCode,
            string clientId, string pointsPlan, string paymentPlan, string paymentPlanTerm, string debitAccountType, 
            string cashier, string till, string phoneNumber, string agreementType, string carrierId, string keyLabel,
            string ECI, string CAVV, string XID, string orderNumber, string orderId, string authorizationNumber,
            string referenceNumber, string systemTraceNumber, string transactionId, string localDate,
            string localTime, string clientEmail, string nitSelected, bool keepCardDevice = false)
        {
            // The arguments are positional, so this call and the DoStreamRequest parameter list
            // must keep the same order. Swapping two adjacent string parameters would still
            // compile and would quietly send one field's value under another field's name.
            DoStreamRequest(transactionType, terminalId, accountNumber, expirationDate, otpCd,
              OtpPn, securityCode, avsEntry,
              postalCode, address, totalAmount, taxAmount, tipAmount,
               cashAmount, invoice,
               currency, paymentType, remittanceCode, clientId, pointsPlan,
               paymentPlan, paymentPlanTerm, debitAccountType,
               cashier, till, phoneNumber, agreementType, carrierId, keyLabel, ECI,
               CAVV, XID, orderNumber, orderId, authorizationNumber, referenceNumber, systemTraceNumber, transactionId,
               localDate, localTime, clientEmail, nitSelected, keepCardDevice);

            // Returns the XML text built by Init. After a completed run the instance is reset, so
            // a second call on the same object needs all fields supplied again.
            return Init();
        }

        public string sendData()
        {
            // Runs the transaction from the properties already set on the instance. This is the
            // route for callers that assign fields one at a time, for example through the COM
            // registration declared on the class, and then trigger the call.
            return Init();
        }
        #endregion

        /// <summary>
        /// Resets the request to its defaults. What keeps the card data is keepCardDevice still
        /// holding the value from the finished request, because it is set to false only near the
        /// end. Example: after a VERIFY_CARD run with keepCardDevice true, transactionType and the
        /// eight card fields survive, while everything from terminalId onward is cleared.
        /// </summary>
        private void initialize(bool keepTrackData = false)
        {
            if (!keepCardDevice)
            {
                transactionType = "";
                track1 = "";
                track2 = "";
                keyLabel = "";
                serviceCode = "";
                rTrnInputType = "";
                appLabel = "";
                pinBlock = "";
                accType = "";
                rTrnInputType = ""; 
            }
             // Everything from here down is cleared on every call regardless of keepCardDevice,
             // including path, Terminals, the three thread flags and the cnb_ reader options.
             Log = new LogActivity();
             terminalId = "";
             accountNumber = "";
             expirationDate = "";
             securityCode = "";
             entryMode = "";
             otpCode = "";
             otpPinCode = "";
             avsEntry = "";
             postalCode = "";
             address = "";
             // The amounts default to "0" rather than "", so the amount checks in the check
             // methods pass unless a caller explicitly sets an empty string. For example, a REFUND
             // with no cashAmount given still validates, because cashAmount is "0".
             totalAmount = "0";
             taxAmount = "0";
             tipAmount = "0";
             cashAmount = "0";
             invoice = "";
             currency = "";
             paymentType = "";
             remittanceCode = "";
             clientId = "";
             pointsPlan = "";
             paymentPlan = "";
             paymentPlanTerm = "";
             debitAccountType = "";
             cashier = "";
             till = "";
             phoneNumber = "";
             agreementType = "";
             carrierId = "";
             ECI = "";
             CAVV = "";
             XID = "";
             orderNumber = "";
             orderId = "";
             authorizationNumber = "";
             referenceNumber = "";
             systemTraceNumber = "";
             transactionId = "";
             localDate = "";
             localTime = "";
             clientEmail = "";
             // Cleared this late because the if at the top has already read the old value to
             // decide whether the card data survives. Clearing it here makes the keep option last
             // for exactly one following request.
             keepCardDevice = false;
             NITSelected = "";
             path = string.Empty;
             securityValidationResponse = "";
             // Terminals is rebuilt with an empty inner list, which SetTerminals treats as nothing
             // to send, so no List pair appears until a caller adds entries.
             Terminals = new TerminalRequest() {Terminals=new List<Terminal>() };
             stopThread = false;
             procesFinish = false;
             startThread = false;
             cnb_dukptIndex = null;
             cnb_enableKeyPad = null;
             cnb_enableMSReader = null;
             cnb_maskPan = null;
             cnb_masterkeyIndex = null;
             cnb_messageLine1 = "";
             cnb_messageLine2 = "";
             cnb_workingKey = "";
             cnb_requiresPIN = null;
        }

        #region internal methods
        /// <summary>
        /// Stores the arguments on the instance and starts a fresh log. securityValidationResponse
        /// is cleared rather than taken from an argument. entryMode, securityCodeEntry and the
        /// private card fields are left as they were; checkData later recomputes entryMode from the
        /// stored values.
        /// </summary>
        private void DoStreamRequest(string transactionType, string terminalId, string accountNumber,
            string expirationDate, string otpC, string OtpP, string securityCode, string avsEntry,
            string postalCode, string address, string totalAmount, string taxAmount, string tipAmount,
            string cashAmount, string invoice, string currency, string paymentType, string remittanceCode,
            string clientId, string pointsPlan, string paymentPlan, string paymentPlanTerm, string debitAccountType,
            string cashier, string till, string phoneNumber, string agreementType, string carrierId, string keyLabel,
            string ECI, string CAVV, string XID, string orderNumber, string orderId, string authorizationNumber,
            string referenceNumber, string systemTraceNumber, string transactionId, string localDate,
            string localTime, string clientEmail, string nitSelected, bool keepCardDevice = false)
        {
            Log = new LogActivity();
            this.transactionType = transactionType;
            this.terminalId = terminalId;
            this.accountNumber = accountNumber;
            this.expirationDate = expirationDate;
            this.securityCode = securityCode;
            otpCode = otpC;
            otpPinCode = OtpP;
            this.avsEntry = avsEntry;
            this.postalCode = postalCode;
            this.address = address;
            this.totalAmount = totalAmount;
            this.taxAmount = taxAmount;
            this.tipAmount = tipAmount;
            this.cashAmount = cashAmount;
            this.invoice = invoice;
            this.currency = currency;
            this.paymentType = paymentType;
            this.remittanceCode = remittanceCode;
            this.clientId = clientId;
            this.pointsPlan = pointsPlan;
            this.paymentPlan = paymentPlan;
            this.paymentPlanTerm = paymentPlanTerm;
            this.debitAccountType = debitAccountType;
            this.cashier = cashier;
            this.till = till;
            this.phoneNumber = phoneNumber;
            this.agreementType = agreementType;
            this.carrierId = carrierId;
            this.ECI = ECI;
            this.CAVV = CAVV;
            this.XID = XID;
            this.orderNumber = orderNumber;
            this.orderId = orderId;
            this.authorizationNumber = authorizationNumber;
            this.referenceNumber = referenceNumber;
            this.systemTraceNumber = systemTraceNumber;
            this.transactionId = transactionId;
            this.localDate = localDate;
            this.localTime = localTime;
            this.clientEmail = clientEmail;
            this.keepCardDevice = keepCardDevice;
            this.securityValidationResponse = "";
            this.NITSelected= nitSelected;

        }

        /// <summary>
        /// Drives one transaction in order: validate with checkData, build the argument string, run
        /// the interop executable, then turn its output into XML. Every reply is produced by ToXML,
        /// which returns null only when serialization itself throws. A validation failure gives
        /// responseCode EV. Timeouts, empty or unreadable output and exceptions inside the try give
        /// CE, or else whatever result file the executable left behind.
        /// </summary>
        private string Init()
        {
            string completePath = string.Empty;
             // This value is read before validation and outside the try, but it is parsed later
             // inside the try. A non-numeric EMV_TIME therefore ends in the catch with a CE reply.
             // The default of 120000 is a 120-second wait.
             string timeout = Registry.GetValue(registerPath, "EMV_TIME", "120000").ToString();
            string result = "";
            startThread = true;
            // checkData also uppercases transactionType and sets entryMode and noacc, all of which
            // getJsonRequest needs, so it must run before the argument string is built.
            if (checkData())
            {
                try
                {
                    // Registry.GetValue returns the supplied default when the value name is
                    // missing from the key. Without ACOPLE_EMV_DIR, the executable is therefore
                    // looked for next to this assembly.
                    path = Registry.GetValue(registerPath, "ACOPLE_EMV_DIR", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).ToString();
                    Process proc = new Process();
                    string args = getJsonRequest();
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                    // This branch covers a registry value that exists but is empty. In that case
                    // the assembly folder is used, just as it is when the value is missing.
                    if (String.IsNullOrEmpty(path))
                        completePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/PELNODEX.EMV.InteropEXE.exe";
                    else
                        completePath = path + "/PELNODEX.EMV.InteropEXE.exe";
                    // The full executable path is written to the error log before every launch,
                    // which makes the chosen folder visible when the program is not found.
                    Log.ErrorLog(completePath);
                   proc.StartInfo.FileName = completePath;
                    // The whole request goes as one argument string. The executable answers on
                    // standard output, which is redirected here; turning off UseShellExecute is
                    // what allows that redirection.
                    proc.StartInfo.Arguments = args;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.Start();
                    //se lee la respuesta mientras corre, para que no se bloquee al llenar la tuberia
                    Task<string> reading = proc.StandardOutput.ReadToEndAsync();
                    // Blocks for up to the timeout. If the process overruns, it is killed and the
                    // reply comes from getResultWhenError; if it exits in time, the pending output
                    // task completes once the pipe is drained.
                    procesFinish = proc.WaitForExit(Int32.Parse(timeout));
                    if (procesFinish)
                    {
                        // reading.Result waits for the asynchronous read to finish. Because the
                        // process has already exited, this returns as soon as the remaining
                        // buffered output is consumed.
                        StringReader output = new StringReader(reading.Result);
                        string ResponseData = "";
                        // Lines are joined with no separator. Output that arrives as two lines,
                        // such as {"responseCode":"00", followed by "x":1}, becomes one JSON
                        // string with the line break removed.
                        while (output.Peek() > -1)
                            ResponseData += output.ReadLine();
                        // Close frees the process handle once the output has been read. The exit
                        // code is not examined; success or failure is judged only from the text
                        // the process wrote.
                        proc.Close();
                        try
                        {
                            // Empty output means the executable wrote nothing to standard output.
                            // It may still have written transactionResult.dat, which
                            // getResultWhenError prefers over the generic message given here.
                            if (String.IsNullOrEmpty(ResponseData))
                                result = getResultWhenError(path, "SDK Cerrado inesperadamente.");
                            else
                                result = ToXML(jsonToObject(ResponseData));
                        }
                        catch (Exception)
                        {
                            // Reached when converting the reply throws outside the handlers inside
                            // jsonToObject and ToXML. The reply then comes from a leftover result
                            // file or from a CE response carrying this description.
                            result = getResultWhenError(path, "Error al parsear respuesta en EMVStreamResponse");
                        }

                        if (keepCardDevice)
                        {//option to make not remove card from emv device

                            // Must run before initialize(true). It reads transactionType and
                            // writes the card fields, and initialize keeps those fields only
                            // because keepCardDevice is still true at that point.
                            saveDataNextTRN(result);
                        }
                        // Clears the request after every completed run, approved or not, so the
                        // next call starts from defaults. The timeout path and the exception path
                        // return without this reset, leaving the fields as the caller set them.
                        initialize(true);
                    }
                    else
                    {
                        // Kill ends the child after it has overrun the timeout. Any result file it
                        // wrote before that is still picked up by getResultWhenError.
                        proc.Kill();
                        result = getResultWhenError(path, "El proceso finalizo inesperadamente.");
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    // Covers failures such as a missing executable at completePath or a
                    // non-numeric timeout. When no result file exists, ex.ToString() puts the
                    // exception type, message and stack trace into errorDescription.
                    return getResultWhenError(path, "EXCEPTION: " + ex.ToString());
                }

            }
            else
            {
                // Validation failed, so no process is started and no file is read. The EV reply
                // carries only a code, a description and the current host date and time. The
                // fields are not reset, so the caller can correct them and call sendData() again.
                EMVStreamResponse response = new EMVStreamResponse();
                response.responseCode = "EV";
                response.responseCodeDescription = "ERROR DE VALIDACION";
                response.hostDate = DateTime.Now.ToString("MMddyyyy");
                response.hostTime = DateTime.Now.ToString("hhmmss");
                Log.ErrorLog("Error de Parametros");
                return ToXML(response);
            }
        }

        private void DownloadConfig() {
            Process proc = new Process();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            string completePath = string.Empty;
            if (string.IsNullOrEmpty(path))
                completePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\PELNODEX.EMV.InteropEXE.exe";
            else
                completePath = path + "\\PELNODEX.EMV.InteropEXE.exe";

            proc.StartInfo.FileName = completePath;
            string args = this.terminalId + " autodown";
            proc.StartInfo.Arguments = args;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.Start();

            string ResponseData = proc.StandardOutput.ReadToEnd();
            Log.ErrorLog(ResponseData);

            proc.Close();

        }

        /// <summary>
        /// Parses the XML that Init just produced back into an EMVStreamResponse and copies card
        /// data only for a VERIFY_CARD request. Input types 2 and 6 copy all eight card fields;
        /// type 3 copies only pinBlock and accType. Any other value, or any other transaction type,
        /// changes nothing. A null or malformed XML string throws here, and Init's outer catch
        /// turns that into an error reply.
        /// </summary>
        private void saveDataNextTRN(string xmlResult)
        {

            EMVStreamResponse response = new EMVStreamResponse();
            XmlSerializer serializer = new XmlSerializer(typeof(EMVStreamResponse));
            StringReader rdr = new StringReader(xmlResult);
            response = (EMVStreamResponse)serializer.Deserialize(rdr);

            // transactionType still holds the uppercased request type here because initialize has
            // not run yet. Equals is case-sensitive, so this comparison depends on checkData
            // having uppercased the value.
            if ((response.rTrnInputType == "2" || response.rTrnInputType == "6") && transactionType.Equals("VERIFY_CARD"))
            {
                this.track1 = response.track1;
                this.track2 = response.track2;
                this.keyLabel = response.keyLabel;
                this.rTrnInputType = response.rTrnInputType;
                this.serviceCode = response.serviceCode;
                this.appLabel = response.appLabel;
                this.pinBlock = response.pinBlock;
                this.accType = response.accType;
            }
            else if (response.rTrnInputType == "3" && transactionType.Equals("VERIFY_CARD"))
            {
                this.pinBlock = response.pinBlock;
                this.accType = response.accType;
            }
        }

        /// <summary>
        /// Metodo que verifica que los parametros
        /// necesarios para cada operación según la documentación
        /// se encuentran llenos.
        /// </summary>
        /// <returns>
        ///EL valor booleano de la verificación
        /// </returns>
        private bool checkData()
        {
            // A type that matches no label, including an empty string, falls through the switch
            // with result still false, and Init reports that as an EV validation error.
            bool result = false;
            noacc = false;
            // Uppercasing makes "sale" and "Sale" match the labels below, and the uppercased value
            // stays on the instance for getJsonRequest and saveDataNextTRN. A null transactionType
            // throws here; since Init calls this outside its try, that exception reaches the
            // caller.
            transactionType = transactionType.ToUpper();
            switch (transactionType)
            {
                case "ECHO_TEST":
                    result = true;
                    // noacc marks requests for which getaccstat reports true. Types that set it
                    // directly need no card entry. For most card types it is instead set by
                    // manualentry or checkOTP, and only when entry data was supplied.
                    noacc = true;
                    break;
                case "AUTHORIZATION":
                    result = checkAuthTrx();
                    break;
                case "SALE":
                    result = checkSaleTrx();
                    break;
                case "REPRINT":
                    noacc = true;
                    result = checkReprint();
                    break;
                case "SALE_AND_CASH":
                    result = checkSaleAndCashTrx();
                    break;
                case "PAYMENT_PLAN":
                    result = checkPaymentPlanTrx();
                    break;
                case "PREAUTHORIZED_SALE":
                    result = checkPreauthTrx();
                    break;
                case "CHECK_IN":
                    result = checkCheckInTrx();
                    break;
                case "CHECK_OUT":
                    result = checkCheckOutTrx();
                    break;
                case "REFUND":
                    result = checkRefundTrx();
                    break;
                case "PAYMENT":
                    result = checkPayTrx();
                    break;
                case "BALANCE_INQUIRY":
                    result = checkBalanceInquiryTrx();
                    break;
                case "CASH_ADVANCE":
                    result = checkCashAdvanceTrx();
                    break;
                case "REMITTANCE":
                    result = checkRemittanceTrx();
                    break;
                case "RECHARGE":
                    result = checkRechargeTrx();
                    break;
                case "POINTS":
                    result = checkPointsSaleTrx();
                    break;
                case "POINTS_INQUIRY":
                    result = checkPointsInquiryTrx();
                    break;
                case "OFFLINE_SALE":
                    result = checkOfflineSaleTrx();
                    break;
                case "OFFLINE_REFUND":
                    result = checkOfflineRefundTrx();
                    break;
                case "VOID":
                    result = checkVoid();
                    noacc = true;
                    break;
                case "REVERSE":
                    result = checkReverse();
                    noacc = true;
                    break;
                case "ADJUST":
                    result = checkAdjust();
                    noacc = true;
                    break;
                case "SALE_COMPLETION":
                    result = checkSaleComp();
                    break;
                case "BATCH_INQUIRY":
                    result = checkBatchInquiry();
                    noacc = true;
                    break;
                case "BATCH_SETTLEMENT":
                    result = checkBatchSettlement();
                    noacc = true;
                    break;
                case "VERIFY_CARD":
                    result = checkVerifyCard();
                    break;
                case "EJECT_CARD":
                    result = checkEjectCard();
                    // EJECT_CARD and REGISTER_NIT set noacc to false explicitly. Their check
                    // methods do not call manualentry, so nothing else changes it for these two
                    // types.
                    noacc = false;
                    break;
                case "REGISTER_NIT":
                    result = checkRegisterNIT();
                    noacc = false;
                    break;
                case "READ_CARD":
                    // READ_CARD only needs a type. The type is already non-empty here because it
                    // matched this label, so this case always validates.
                    result = checkCNBRequest();
                    break;
            }

            return result;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para un lote batchSettlement
        /// </summary>
        private bool checkBatchSettlement()
        {
            // Only terminalId is required. till, cashier, orderNumber and orderId are optional
            // extras that getJsonRequest adds when they are set.
            if (terminalId == "")
            {
                return false;
            }

            return true;
        }

        private bool checkBatchInquiry()
        {
            if (terminalId == "")
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una comple de venta
        /// </summary>
        private bool checkSaleComp()
        {
            // manualentry runs for its effect on entryMode and noacc, although the SALE_COMPLETION
            // request string carries no entry data. Validation needs terminalId and transactionId.
            manualentry();
            if (terminalId == "" || transactionId == "")
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Metodo que chequea los parametros obligatorios para un Ajuste Propina o Adiccion
        /// </summary>
        private bool checkAdjust()
        {
            // All five fields must be non-empty. totalAmount defaults to "0", so it passes unless
            // it has been cleared explicitly; the other four start as "" and must be supplied.
            if (terminalId == "" || totalAmount == "" || authorizationNumber == ""
                || referenceNumber == "" || systemTraceNumber == "")
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Metodo que chequea los parametros obligatorios para un Reversar la Ultima transaccion
        /// </summary>
        private bool checkReverse()
        {
            // Needs only terminalId and the invoice of the transaction being reversed.
            // getJsonRequest sends exactly these pairs plus the type.
            if (terminalId == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para un Anular Transaccion
        /// </summary>
        private bool checkVoid()
        {
            // Needs terminalId plus at least one of the three identifiers. For example, terminalId
            // "T1" with only referenceNumber "R9" passes, while all three identifiers empty fails.
            // The VOID request still sends all three pairs, so empty ones appear as
            // "authorizationNumber:;".
            if (terminalId == "" || (authorizationNumber == "" && referenceNumber == "" && systemTraceNumber == ""))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una  Devolucion Offline
        /// </summary>
        private bool checkOfflineRefundTrx()
        {
            manualentry();
            // An offline refund needs the original authorization number, the local date and time
            // of the operation, and an invoice, in addition to the terminal and amount.
            if (terminalId == "" || totalAmount == "" || localDate == ""
                || localTime == "" || authorizationNumber == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una Venta Offline
        /// </summary>
        private bool checkOfflineSaleTrx()
        {
            manualentry();
            // Uses the same required field set as checkOfflineRefundTrx. localDate and localTime
            // start as "", so a caller must set both for validation to succeed.
            if (terminalId == "" || totalAmount == "" || localDate == ""
                || localTime == "" || authorizationNumber == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una Consulta Puntos
        /// </summary>
        private bool checkPointsInquiryTrx()
        {
            manualentry();
            // Requires pointsPlan and invoice but no amount. manualentry may still switch entry to
            // MNL or MSE when card data is present.
            if (terminalId == "" || pointsPlan == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para un Canjeo Puntos
        /// </summary>
        private bool checkPointsSaleTrx()
        {
            manualentry();
            // A points redemption requires the plan, an amount and an invoice. totalAmount passes
            // with its "0" default unless it has been cleared.
            if (terminalId == "" || pointsPlan == "" || totalAmount == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una Recarga
        /// </summary>
        private bool checkRechargeTrx()
        {
            manualentry();
            // phoneNumber is required here, while carrierId and agreementType are not checked.
            // getJsonRequest still sends those two even when they are empty.
            if (terminalId == "" || totalAmount == "" ||
                phoneNumber == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para un Recaudo
        /// </summary>
        private bool checkRemittanceTrx()
        {
            manualentry();
            // No amount is checked here or sent in the REMITTANCE string; remittanceCode and
            // clientId identify the payment.
            if (terminalId == "" || remittanceCode == ""
                || clientId == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para un avance de efectivo
        /// </summary>
        private bool checkCashAdvanceTrx()
        {
            manualentry();
            // currency has no default (initialize sets it to ""), so it must be supplied, unlike
            // totalAmount, which starts at "0".
            if (terminalId == "" || totalAmount == "" || currency == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una consulta de Saldos
        /// </summary>
        private bool checkBalanceInquiryTrx()
        {
            manualentry();
            // A balance inquiry needs only a terminal and an invoice. Entry data, if present, is
            // detected by manualentry and added through getEntryData.
            if (terminalId == "" || invoice == "")
            {
                return false;
            }
            return true;
        }
      
        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una transaccion Pay
        /// </summary>
        private bool checkPayTrx()
        {
            manualentry();
            // A payment additionally needs currency and paymentType, both of which start empty.
            // totalAmount is satisfied by its default.
            if (terminalId == "" || totalAmount == "" || currency == ""
                || paymentType == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una transaccion Refund
        /// </summary>
        private bool checkRefundTrx()
        {
            manualentry();
            // cashAmount is required to be non-empty. Its default is "0", so a refund built from
            // defaults passes this check.
            if (terminalId == "" || totalAmount == "" || cashAmount == ""
                || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una transaccion CheckOut.
        /// </summary>
        private bool checkCheckOutTrx()
        {
            manualentry();
            // Check-out and check-in share the same minimum: a terminal, an amount and an invoice.
            if (terminalId == "" || totalAmount == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una transaccion CheckIn.
        /// </summary>
        private bool checkCheckInTrx()
        {
            manualentry();
            if (terminalId == "" || totalAmount == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una transaccion PreauthorizedSale.
        /// </summary>
        private bool checkPreauthTrx()
        {
            manualentry();
            // A preauthorized sale references an earlier authorization, so authorizationNumber
            // must be supplied along with the amount and invoice.
            if (terminalId == "" || totalAmount == "" || authorizationNumber == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una transaccion PaymentPlan.
        /// </summary>
        private bool checkPaymentPlanTrx()
        {
            manualentry();
            // Both paymentPlan and paymentPlanTerm start empty and must be set. Both are sent in
            // the PAYMENT_PLAN string.
            if (terminalId == "" || totalAmount == "" || paymentPlan == "" || paymentPlanTerm == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una transaccion saleAndCash.
        /// </summary>
        private bool checkSaleAndCashTrx()
        {
            manualentry();
            // cashAmount defaults to "0", so a sale-and-cash request passes this check even when
            // no cash portion was given.
            if (terminalId == "" || totalAmount == "" || cashAmount == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una transaccion saleTrx.
        /// </summary>
        private bool checkSaleTrx()
        {
            manualentry();
            // checkOTP runs after manualentry, so a non-empty otpCode wins. Example: with
            // accountNumber, expirationDate and otpCode all set, entryMode ends as OTP and
            // securityCodeEntry as null, so no security code pairs are sent.
            checkOTP();
            if (terminalId == "" || totalAmount == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una transaccion reprint.
        /// </summary>
        private bool checkReprint()
        {
            // Reprint looks up a previous transaction by transactionId. No entry data is involved,
            // so manualentry is not called.
            if (terminalId == "" || transactionId == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que chequea los parametros obligatorios para una transaccion authorization.
        /// </summary>
        private bool checkAuthTrx()
        {

            // Authorization needs the same minimum as a sale: a terminal, an amount and an
            // invoice. manualentry may set MNL or MSE entry first.
            manualentry();
            if (terminalId == "" || totalAmount == "" || invoice == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// funcion que comprueba si los parametros accountNumber y expirationDate estan llenos
        /// se asume que es un ingreso manual y  se ingresan a los campos correspondientes.
        /// </summary>
        private void manualentry()
        {
            // Manual data wins over saved track data: with accountNumber and expirationDate both
            // set, entryMode is MNL even if a VERIFY_CARD run left track2 behind. When neither
            // condition holds, nothing changes, so entryMode keeps its previous value ("" after
            // initialize) and getEntryData emits nothing.
            if (!string.IsNullOrEmpty(accountNumber) && !string.IsNullOrEmpty(expirationDate))
            {
                entryMode = "MNL";
                noacc = true;
                // A securityCodeEntry of "1" makes getEntryData send both securityCode and
                // securityCodeEntry; null makes it skip both.
                if (securityCode != "")
                    securityCodeEntry = "1";
                else
                    securityCodeEntry = null;
            }
            else if (!string.IsNullOrEmpty(track2) && !string.IsNullOrEmpty(keyLabel) && !string.IsNullOrEmpty(rTrnInputType))
            {
                // These three fields are filled only by saveDataNextTRN. This branch therefore
                // applies to a request that follows a VERIFY_CARD run made with keepCardDevice
                // true.
                entryMode = "MSE";
                noacc = true;
                if (securityCode != "")
                    securityCodeEntry = "1";
                else
                    securityCodeEntry = null;
            }
        }

        private void checkOTP()
        {
            // Called only from checkSaleTrx, so OTP entry is recognised for SALE alone. Other
            // types ignore otpCode when choosing entryMode.
            if (!string.IsNullOrEmpty(otpCode))
            {
                entryMode = "OTP";
                noacc = true;
                // Setting this to null keeps getEntryData from sending a security code with OTP
                // entry, even if securityCode holds a value.
                securityCodeEntry = null;
            }
        }

        /// <summary>
        /// Only terminalId is needed. When keepCardDevice is true, the card data in the reply is
        /// what saveDataNextTRN stores for the next request.
        /// </summary>
        private bool checkVerifyCard() {
            if (terminalId == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only terminalId is checked. The EJECT_CARD string writes the terminal before the type,
        /// unlike every other case.
        /// </summary>
        private bool checkEjectCard() {
            if (terminalId == "") return false;
            return true;
        }

        private bool checkCNBRequest() {
            if (transactionType.Equals(""))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A NIT registration needs a terminal, an invoice and the selected NIT value, all of which
        /// start as "" after initialize.
        /// </summary>
        private bool checkRegisterNIT()
        {

            if (terminalId == "" 
                || invoice == "" || NITSelected == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo que transforma un objeto a array de bytes.
        /// </summary>
        private byte[] ObjectToByteArray(EMVStreamRequest obj)
        {
            try
            {
                if (obj == null)
                    return null;
                DataContractSerializer ds = new DataContractSerializer(obj.GetType());
                MemoryStream ms = new MemoryStream();
                ds.WriteObject(ms, obj);
                return ms.ToArray();
            }
            catch (Exception e)
            {
                Log.ErrorLog("ObjectToByteArray() " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Metodo que transforma un objeto a XML.
        /// </summary>
        private string ToXML(object response)
        {
            // A null response becomes a CE communication-error reply, so a missing object still
            // yields XML.
            if (response == null)
            {
                EMVStreamResponse emvResponse = new EMVStreamResponse();
                emvResponse.responseCode = "CE";
                emvResponse.responseCodeDescription = "ERROR DE COMUNICACION";
                emvResponse.hostDate = DateTime.Now.ToString("MMddyyyy");
                emvResponse.hostTime = DateTime.Now.ToString("hhmmss");
                response = emvResponse;
            }
            try
            {
                StringWriter sw = new StringWriter();
                // The serializer is built for the runtime type of the argument, so an
                // EMVStreamResponse is written with all of its public fields.
                XmlSerializer xmlSerializer = new XmlSerializer(response.GetType());
                xmlSerializer.Serialize(sw, response);
                return sw.ToString();
            }
            catch (Exception err)
            {
                // On a serializer exception the message is logged and null is returned, and Init
                // hands that null back to the caller unchanged.
                Log.ErrorLog("ToXML() " + err.Message);
                return null;
            }
        }

        /// <summary>
        /// Metodo que transforma un json a un objeto.
        /// </summary>
        private EMVStreamResponse jsonToObject(string ResponseData)
        {
            // This empty response is what remains when parsing throws, so the fallback below
            // starts from blank fields.
            EMVStreamResponse response = new EMVStreamResponse();

            
            try
            {
                response = new JavaScriptSerializer().Deserialize<EMVStreamResponse>(ResponseData);
            }
            catch (Exception)
            {
                
                // This is the fallback for text that is not valid JSON. Only the exact sequence
                // "responseCode":"00", with no spaces around the colon, yields an approved
                // response. Any other unreadable text gives an empty response with no code.
                if (ResponseData.Contains("\"responseCode\":\"00\"")) {
                    response.responseCode = "00";
                    response.responseCodeDescription = "APROBADA";
                }
            }

            // Runs for parsed and unparsed replies alike. tempSignature.dat is read and then
            // deleted, so a signature is attached to at most one response, and "" is used when the
            // file is absent.
            response.signatureImage = readSignatureFile(path);

            return response;
        }

    

        /// <summary>
        /// funcion que indica si hay que mandar en futuras solicitudes no apretar enter
        /// despues de ingreso manual o por banda magnetica.
        /// </summary>
        /// <returns>booleano si hay que apretar enter o no</returns>
        public bool getaccstat()
        {
            // Reports the noacc value from the last checkData. It is true for ECHO_TEST, REPRINT,
            // VOID, REVERSE, ADJUST and both batch types, and whenever manualentry or checkOTP
            // found entry data. It is false otherwise, including for types that failed to match.
            return noacc;
        }

        /// <summary>
        /// Metodo que convierte la respuesta en bytes convertida a base64 de la transaccion a un objeto de tipo EMVStreamResponse
        /// </summary>
        private EMVStreamResponse getResponse(string ResponseData)
        {
            if (ResponseData != "")
            {
                EMVStreamResponse test = new EMVStreamResponse();
                try
                {
                    var bytes = System.Convert.FromBase64String(ResponseData.Substring(ResponseData.IndexOf('P')));
                    MemoryStream stream = new MemoryStream(bytes, 0, bytes.Length);

                    DataContractSerializer ds = new DataContractSerializer(test.GetType());
                    return (EMVStreamResponse)ds.ReadObject(stream);
                }
                catch (Exception e)
                {
                    Log.ErrorLog("getResponse " + e.Message);
                    return null;
                }

            }
            else return null;
        }

        /// <summary>
        /// Metodo que arma la peticion que se le enviara al exe para hacer la transaccion dependiendo del
        /// tipo de transaccion enviado.
        /// </summary>
        public string getJsonRequest()
        {
            // Builds a semicolon-separated list of name:value pairs from the stored fields,
            // trimming each value. It depends on checkData having uppercased transactionType and
            // set entryMode; called directly with a lowercase type, no case matches and "" is
            // returned. Example for a SALE with terminalId T1, invoice 10 and defaults:
            // "transactionType:SALE;terminalId:T1;invoice:10;accountNumber:;expirationDate:;avsEntry:;..."
            // ending in "keepCardDevice:OFF".
            StringBuilder stp = new StringBuilder();
            string kpd;
            // kpd maps the boolean to ON or OFF, the text form in which the keep-card option is
            // passed to the executable.
            if (keepCardDevice)
                kpd = "ON";
            else
                kpd = "OFF";
            switch (transactionType)
            {
                case "AUTHORIZATION":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    // getEntryData returns either nothing or one to three pairs, each ending in
                    // ';', so it can sit between other pairs without extra separators.
                    stp.Append(getEntryData());
                    stp.Append("avsEntry:" + avsEntry.Trim() + ";");
                    stp.Append("postalCode:" + postalCode.Trim() + ";");
                    // Optional pairs such as clientEmail, till, cashier, orderNumber and orderId
                    // are written only when they differ from "", so an unset value is left out
                    // rather than sent empty.
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("address:" + address.Trim() + ";");
                    stp.Append("totalAmount:" + totalAmount.Trim() + ";");
                    stp.Append("taxAmount:" + taxAmount.Trim() + ";");
                    stp.Append("tipAmount:" + tipAmount.Trim() + ";");
                    if(this.till != "") {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if(this.cashier != "") {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                     // In each case that sends keepCardDevice, it is the final pair and has no
                     // trailing semicolon, except that SALE may add a List pair after it.
                     stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                case "SALE":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("avsEntry:" + avsEntry.Trim() + ";");
                    stp.Append("address:" + address.Trim() + ";");
                    stp.Append("postalCode:" + postalCode.Trim() + ";");
                    if (this.clientEmail != "")
                    {
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    }
                    // In SALE the OTP pairs are always written, so without OTP entry they appear
                    // as "otpCode:;otpPinCode:;".
                    stp.Append("otpCode:" + otpCode.Trim() + ";");
                    stp.Append("otpPinCode:" + otpPinCode.Trim() + ";");
                    stp.Append("totalAmount:" + totalAmount.Trim() + ";");
                    stp.Append("taxAmount:" + taxAmount.Trim() + ";");
                    stp.Append("tipAmount:" + tipAmount.Trim() + ";");
                    // The card fields saved from a VERIFY_CARD reply are appended only when
                    // non-empty. A request that follows no such run therefore carries none of
                    // them.
                    if (track1 != "")
                        stp.Append("track1:" + track1.Trim() + ";");
                    if (track2 != "")
                        stp.Append("track2:" + track2.Trim() + ";");
                    if (rTrnInputType != "")
                        stp.Append("rTrnInputType:" + rTrnInputType.Trim() + ";");
                    if (keyLabel != "")
                        stp.Append("keyLabel:" + keyLabel.Trim() + ";");
                    if (serviceCode != "")
                        stp.Append("serviceCode:" + serviceCode.Trim() + ";");
                    if (pinBlock != "")
                        stp.Append("pinBlock:" + pinBlock.Trim() + ";");
                    if (accType != "")
                        stp.Append("accType:" + accType.Trim() + ";");
                    if (this.till != ""){
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if(this.cashier != ""){
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    // SetTerminals returns hex text or "". The leading semicolon is added here
                    // because the keepCardDevice pair was written without one; for example, JSON
                    // starting with {" adds ";List:7B22...".
                    string terminals = SetTerminals();
                    if (!String.IsNullOrEmpty(terminals))
                        stp.Append(";List:" + terminals);
                    break;
                case "SALE_AND_CASH":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("avsEntry:" + avsEntry.Trim() + ";");
                    stp.Append("address:" + address.Trim() + ";");
                    stp.Append("postalCode:" + postalCode.Trim() + ";");  
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("totalAmount:" + totalAmount.Trim() + ";");
                    stp.Append("taxAmount:" + taxAmount.Trim() + ";");
                    stp.Append("tipAmount:" + tipAmount.Trim() + ";");
                    stp.Append("cashAmount:" + cashAmount.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                // A preauthorized sale sends authorizationNumber but no amounts, and it carries no
                // saved card fields.
                case "PREAUTHORIZED_SALE":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("authorizationNumber:" + authorizationNumber.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                // A refund sends totalAmount and authorizationNumber along with any saved card
                // fields. authorizationNumber is written even when empty.
                case "REFUND":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("totalAmount:" + totalAmount.Trim() + ";");
                    stp.Append("authorizationNumber:" + authorizationNumber.Trim() + ";");
                    if (track1 != "")
                        stp.Append("track1:" + track1.Trim() + ";");
                    if (track2 != "")
                        stp.Append("track2:" + track2.Trim() + ";");
                    if (rTrnInputType != "")
                        stp.Append("rTrnInputType:" + rTrnInputType.Trim() + ";");
                    if (keyLabel != "")
                        stp.Append("keyLabel:" + keyLabel.Trim() + ";");
                    if (serviceCode != "")
                        stp.Append("serviceCode:" + serviceCode.Trim() + ";");
                    if (pinBlock != "")
                        stp.Append("pinBlock:" + pinBlock.Trim() + ";");
                    if (accType != "")
                        stp.Append("accType:" + accType.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                // A payment sends paymentType and currency after the amount, followed by any saved
                // card fields.
                case "PAYMENT":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("totalAmount:" + totalAmount.Trim() + ";");
                     stp.Append("paymentType:" + paymentType.Trim() + ";");
                    stp.Append("currency:" + currency.Trim() + ";");
                    if (track1 != "")
                        stp.Append("track1:" + track1.Trim() + ";");
                    if (track2 != "")
                        stp.Append("track2:" + track2.Trim() + ";");
                    if (rTrnInputType != "")
                        stp.Append("rTrnInputType:" + rTrnInputType.Trim() + ";");
                    if (keyLabel != "")
                        stp.Append("keyLabel:" + keyLabel.Trim() + ";");
                    if (serviceCode != "")
                        stp.Append("serviceCode:" + serviceCode.Trim() + ";");
                    if (pinBlock != "")
                        stp.Append("pinBlock:" + pinBlock.Trim() + ";");
                    if (accType != "")
                        stp.Append("accType:" + accType.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                // A balance inquiry sends identification and entry data only, with no amount
                // pairs.
                case "BALANCE_INQUIRY":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                // A cash advance sends totalAmount and currency; no tax or tip pairs are written.
                case "CASH_ADVANCE":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("totalAmount:" + totalAmount.Trim() + ";");
                    stp.Append("currency:" + currency.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                // Check-in sends the address fields and totalAmount, with no tax, tip or
                // authorization pairs.
                case "CHECK_IN":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("avsEntry:" + avsEntry.Trim() + ";");
                    stp.Append("postalCode:" + postalCode.Trim() + ";");
                    stp.Append("address:" + address.Trim() + ";");
                    stp.Append("totalAmount:" + totalAmount.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                // Check-out adds taxAmount, authorizationNumber and tipAmount after the amount.
                // authorizationNumber is written even when empty.
                case "CHECK_OUT":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("avsEntry:" + avsEntry.Trim() + ";");
                    stp.Append("postalCode:" + postalCode.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("address:" + address.Trim() + ";");
                    stp.Append("totalAmount:" + totalAmount.Trim() + ";");
                    stp.Append("taxAmount:" + taxAmount.Trim() + ";");
                    stp.Append("authorizationNumber:" + authorizationNumber.Trim() + ";");
                    stp.Append("tipAmount:" + tipAmount.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                // A payment plan sends paymentPlan and paymentPlanTerm after the amounts, followed
                // by any saved card fields.
                case "PAYMENT_PLAN":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("avsEntry:" + avsEntry.Trim() + ";");
                    stp.Append("postalCode:" + postalCode.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("address:" + address.Trim() + ";");
                    stp.Append("totalAmount:" + totalAmount.Trim() + ";");
                    stp.Append("taxAmount:" + taxAmount.Trim() + ";");
                    stp.Append("tipAmount:" + tipAmount.Trim() + ";");
                    stp.Append("paymentPlan:" + paymentPlan.Trim() + ";");
                    stp.Append("paymentPlanTerm:" + paymentPlanTerm.Trim() + ";");
                    if (track1 != "")
                        stp.Append("track1:" + track1.Trim() + ";");
                    if (track2 != "")
                        stp.Append("track2:" + track2.Trim() + ";");
                    if (rTrnInputType != "")
                        stp.Append("rTrnInputType:" + rTrnInputType.Trim() + ";");
                    if (keyLabel != "")
                        stp.Append("keyLabel:" + keyLabel.Trim() + ";");
                    if (serviceCode != "")
                        stp.Append("serviceCode:" + serviceCode.Trim() + ";");
                    if (pinBlock != "")
                        stp.Append("pinBlock:" + pinBlock.Trim() + ";");
                    if (accType != "")
                        stp.Append("accType:" + accType.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                // A remittance sends remittanceCode and clientId instead of any amount.
                case "REMITTANCE":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("remittanceCode:" + remittanceCode.Trim() + ";");
                    stp.Append("clientId:" + clientId.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                // A recharge always writes phoneNumber, carrierId and agreementType. The last two
                // may be empty because checkRechargeTrx does not require them.
                case "RECHARGE":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("avsEntry:" + avsEntry.Trim() + ";");
                    stp.Append("postalCode:" + postalCode.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("address:" + address.Trim() + ";");
                    stp.Append("totalAmount:" + totalAmount.Trim() + ";");
                    stp.Append("taxAmount:" + taxAmount.Trim() + ";");
                    stp.Append("tipAmount:" + tipAmount.Trim() + ";");
                    stp.Append("phoneNumber:" + phoneNumber.Trim() + ";");
                    stp.Append("carrierId:" + carrierId.Trim() + ";");
                    stp.Append("agreementType:" + agreementType.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                case "POINTS":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("totalAmount:" + totalAmount.Trim() + ";");
                    stp.Append("pointsPlan:" + pointsPlan.Trim() + ";");
                    // POINTS writes cashier and till unconditionally, so empty values appear as
                    // "cashier:;till:;" instead of being left out as in the other cases.
                    stp.Append("cashier:" + cashier.Trim() + ";");
                    stp.Append("till:" + till.Trim() + ";");
                    if (track1 != "")
                        stp.Append("track1:" + track1.Trim() + ";");
                    if (track2 != "")
                        stp.Append("track2:" + track2.Trim() + ";");
                    if (rTrnInputType != "")
                        stp.Append("rTrnInputType:" + rTrnInputType.Trim() + ";");
                    if (keyLabel != "")
                        stp.Append("keyLabel:" + keyLabel.Trim() + ";");
                    if (serviceCode != "")
                        stp.Append("serviceCode:" + serviceCode.Trim() + ";");
                    if (pinBlock != "")
                        stp.Append("pinBlock:" + pinBlock.Trim() + ";");
                    if (accType != "")
                        stp.Append("accType:" + accType.Trim() + ";");
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                case "POINTS_INQUIRY":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("pointsPlan:" + pointsPlan.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                // An offline sale sends localDate and localTime after the three amount pairs.
                case "OFFLINE_SALE":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("totalAmount:" + totalAmount.Trim() + ";");
                    stp.Append("taxAmount:" + taxAmount.Trim() + ";");
                    stp.Append("tipAmount:" + tipAmount.Trim() + ";");
                    stp.Append("localDate:" + localDate.Trim() + ";");
                    stp.Append("localTime:" + localTime.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                // An offline refund sends the amount, the local date and time, and the original
                // authorizationNumber.
                case "OFFLINE_REFUND":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("accountNumber:" + accountNumber.Trim() + ";");
                    stp.Append("expirationDate:" + expirationDate.Trim() + ";");
                    stp.Append(getEntryData());
                    stp.Append("totalAmount:" + totalAmount.Trim() + ";");
                    stp.Append("localDate:" + localDate.Trim() + ";");
                    stp.Append("localTime:" + localTime.Trim() + ";");
                    stp.Append("authorizationNumber:" + authorizationNumber.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                case "ECHO_TEST":
                    // The whole request is the single pair transactionType:ECHO_TEST, with no
                    // terminal. checkData accepts it without any other field.
                    stp.Append("transactionType:" + transactionType.Trim());
                    break;
                // An adjustment sends all three amount pairs and all three identifiers of the
                // original transaction, with no entry data.
                case "ADJUST":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("totalAmount:" + totalAmount.Trim() + ";");
                    stp.Append("taxAmount:" + taxAmount.Trim() + ";");
                    stp.Append("tipAmount:" + tipAmount.Trim() + ";");
                    stp.Append("authorizationNumber:" + authorizationNumber.Trim() + ";");
                    stp.Append("referenceNumber:" + referenceNumber.Trim() + ";");
                    stp.Append("systemTraceNumber:" + systemTraceNumber.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                // A void sends the three identifiers even when only one is set, because checkVoid
                // requires just one of them.
                case "VOID":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("authorizationNumber:" + authorizationNumber.Trim() + ";");
                    stp.Append("referenceNumber:" + referenceNumber.Trim() + ";");
                    stp.Append("systemTraceNumber:" + systemTraceNumber.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim() + ";");
                    }
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                case "REVERSE":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    // A reverse request ends with the invoice and carries no trailing semicolon
                    // and no keepCardDevice pair.
                    stp.Append("invoice:" + invoice.Trim());
                    break;
                case "SALE_COMPLETION":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    // A sale completion sends only the type, the terminal and the transactionId of
                    // the earlier transaction.
                    stp.Append("transactionId:" + transactionId.Trim());
                    break;
                case "BATCH_INQUIRY":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    // In both batch cases, when orderId is empty the string ends with the ';' of
                    // the last pair written; when orderId is set, that pair closes the string
                    // without one.
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim());
                    }
                    break;
                case "BATCH_SETTLEMENT":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim());
                    }
                    break;
                case "REPRINT":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    if (this.clientEmail != "")
                        stp.Append("clientEmail:" + clientEmail.Trim() + ";");
                    stp.Append("transactionId:" + transactionId.Trim() + ";");
                    if (this.till != "")
                    {
                        stp.Append("till:" + till.Trim() + ";");
                    }
                    if (this.cashier != "")
                    {
                        stp.Append("cashier:" + cashier.Trim() + ";");
                    }
                    if (this.orderNumber != "")
                    {
                        stp.Append("orderNumber:" + orderNumber.Trim() + ";");
                    }
                    if (this.orderId != "")
                    {
                        stp.Append("orderId:" + orderId.Trim());
                    }
                    break;
                case "VERIFY_CARD":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    // VERIFY_CARD sends only the type, the terminal and the keep flag. With
                    // keepCardDevice true, Init later stores the card data from the reply for the
                    // following request.
                    stp.Append("keepCardDevice:" + kpd.Trim());
                    break;
                case "EJECT_CARD":
                    // EJECT_CARD puts terminalId first and the type last, and it sends no
                    // keepCardDevice pair.
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("transactionType:" + transactionType.Trim());
                    break;
                case "REGISTER_NIT":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    stp.Append("invoice:" + invoice.Trim() + ";");
                    // REGISTER_NIT ends with NITSelected and no trailing semicolon.
                    stp.Append("NITSelected:" + NITSelected.Trim());
                    break;
                case "READ_CARD":
                    stp.Append("transactionType:" + transactionType.Trim() + ";");
                    // READ_CARD ends with a trailing semicolon after the terminal pair.
                    stp.Append("terminalId:" + terminalId.Trim() + ";");
                    break;
            }
            return stp.ToString();
        }


        /// <summary>
        /// Metodo que arma el modo de ingreso de la tarjeta y, si se ingreso,
        /// su código de seguridad, calculados en manualentry() y checkOTP().
        /// </summary>
        private string getEntryData()
        {
            // Example: entryMode MNL with securityCode "123" gives
            // "entryMode:MNL;securityCode:123;securityCodeEntry:1;", and OTP entry gives only
            // "entryMode:OTP;". An empty entryMode yields "", which leaves the surrounding pairs
            // unchanged.
            string entryData = string.Empty;
            if (!String.IsNullOrEmpty(entryMode))
            {
                entryData = "entryMode:" + entryMode.Trim() + ";";
                if (securityCodeEntry != null)
                    entryData += "securityCode:" + securityCode.Trim() + ";securityCodeEntry:" + securityCodeEntry.Trim() + ";";
            }
            return entryData;
        }

        /// <summary>
        /// Serializes the whole Terminals object, wrapper included, to JSON, then turns its UTF-8
        /// bytes into uppercase hex with no separators. The result holds only hex digits and so
        /// contains no ':' or ';'. Example: the bytes of {" become "7B22". A null wrapper, a null
        /// list or an empty list all give "".
        /// </summary>
        private string SetTerminals()
        {
            string terminalEncode = string.Empty;
                if (Terminals != null)
                {

                if (Terminals.Terminals != null)
                {
                    if (Terminals.Terminals.Count > 0)
                    {
                        JavaScriptSerializer jsc = new JavaScriptSerializer();
                        string json = jsc.Serialize(Terminals);

                        byte[] stringBytes = Encoding.UTF8.GetBytes(json);
                        // BitConverter writes each byte as two uppercase hex digits joined by
                        // dashes, for example 7B-22. Removing the dashes leaves exactly two
                        // characters per byte.
                        terminalEncode = BitConverter.ToString(stringBytes).Replace("-", string.Empty).Trim();
                    }
                }

            }
            return terminalEncode;
        }
        #endregion

        /// <summary>
        /// Prefers a transactionResult.dat left by the executable and parses it like standard
        /// output through jsonToObject, which also reads the signature file. Only when that file is
        /// missing, unreadable or empty does it build a CE reply carrying errorDescription. The
        /// catch returns a CE reply without the description.
        /// </summary>
        private string getResultWhenError(string path, string errorDescription)
        {
            string result = "";
            try
            {
                // The path argument is the folder Init read from the registry, so the executable
                // and its result file are looked for in the same place.
                result = existTransactionResultFile(path);
                if (string.IsNullOrEmpty(result))
                {
                    EMVStreamResponse response = new EMVStreamResponse();
                    response.responseCode = "CE";
                    response.responseCodeDescription = "ERROR DE COMUNICACION";
                    response.errorDescription = errorDescription;
                    response.hostDate = DateTime.Now.ToString("MMddyyyy");
                    response.hostTime = DateTime.Now.ToString("hhmmss");
                    result = ToXML(response);
                }
                else
                {
                    // Converting a leftover result file through jsonToObject means a reply the
                    // executable saved before failing can still be returned as approved or
                    // declined, instead of the generic error.
                    result = ToXML(jsonToObject(result));
                }
                return result;

            }
            catch (Exception)
            {
                EMVStreamResponse response = new EMVStreamResponse();
                response.responseCode = "CE";
                response.responseCodeDescription = "ERROR DE COMUNICACION";

                response.hostDate = DateTime.Now.ToString("MMddyyyy");
                response.hostTime = DateTime.Now.ToString("hhmmss");
                result = ToXML(response);
                return result;
            }

        }

        /// <summary>
        /// Reads the file and then deletes it, so each result file is consumed once. If the read
        /// fails, including when the file is missing, nothing is deleted and "" is returned. A
        /// failed delete after a successful read also returns "", discarding the text.
        /// </summary>
        private string existTransactionResultFile(string path)
        {
            string stream = "";
            try
            {
                stream = File.ReadAllText(path + "/transactionResult.dat");
                File.Delete(path + "/transactionResult.dat");
                return stream;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Follows the same read-then-delete pattern as existTransactionResultFile. The signature
        /// text is returned exactly as stored, and any failure gives "".
        /// </summary>
        private string readSignatureFile(string path)
        {
            string stream = "";
            try
            {
                stream = File.ReadAllText(path +"/tempSignature.dat");
                File.Delete(path + "/tempSignature.dat");
                return stream;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
