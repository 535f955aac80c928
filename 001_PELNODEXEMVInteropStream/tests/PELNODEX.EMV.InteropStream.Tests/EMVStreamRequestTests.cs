/*
 * Exercises the request object through its public properties and sendData, parsing each XML answer
 * back into an EMVStreamResponse and checking its codes and fields. Request and Set assign
 * properties by name from space-separated name=value pairs. Reusing one request across several
 * sendData calls checks what carries over from one call to the next: a card kept in the device, a
 * PIN block, and the manual-entry state. Some tests write machine-wide registry values and remove
 * them in a finally block, because every request created after them would read those values too.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xunit;

namespace PELNODEX.EMV.InteropStream.Tests
{
    /// <summary>
    /// The registry values below live under HKEY_LOCAL_MACHINE and are shared by all tests, so each
    /// test that sets one must delete it even when an assertion fails.
    /// </summary>
    public class EMVStreamRequestTests
    {
        /// <summary>
        /// Machine environment key where the tests put ACOPLE_EMV_DIR and EMV_TIME before calling
        /// sendData.
        /// </summary>
        const string environmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        // Con la barra final, como lo abre LogActivity: Mono guarda aparte cada forma del nombre.
        const string logKey = @"Software\BAC Garmevia Network\InteropEMV\";
        /// <summary>
        /// Folder of the assembly that holds EMVStreamRequest; the signature file is dropped here
        /// and the logged path is expected to start here.
        /// </summary>
        static readonly string libraryDir = Path.GetDirectoryName(typeof(EMVStreamRequest).Assembly.Location);

        [Fact]
        public void Sale_IsApprovedWithItsInvoiceAndMaskedCard()
        {
            // The account has 16 digits, so the expected mask is 12 asterisks followed by the last
            // 4, "1234".
            EMVStreamResponse response = Parse(Request("transactionType=SALE terminalId=T0000001 invoice=F001 totalAmount=100.00 accountNumber=4000123412341234 expirationDate=2812").sendData());

            Assert.Equal("00", response.responseCode);
            Assert.Equal("F001", response.invoice);
            Assert.Equal("************1234", response.maskedCardNumber);
        }

        [Fact]
        public void LongSendData_SendsItsParameters()
        {
            // The overload takes 42 positional strings. In this call, position 15 is the invoice,
            // 24 the cashier, 25 the till and 33 the order number, which is how the assertions
            // below tie each echoed field to its slot.
            string xml = new EMVStreamRequest().sendData("SALE", "T0000001", "4000123412341234", "2812", "", "", "", "", "", "",
                "100.00", "0", "0", "0", "F002", "", "", "", "", "", "", "", "", "CAJERO1", "CAJA1", "", "", "", "", "", "", "",
                "ORD1", "", "", "", "", "", "", "", "", "");
            EMVStreamResponse response = Parse(xml);

            Assert.Equal("00", response.responseCode);
            Assert.Equal("F002", response.invoice);
            Assert.Equal("CAJERO1", response.cashier);
            Assert.Equal("CAJA1", response.till);
            Assert.Equal("ORD1", response.orderNumber);
            Assert.Equal("************1234", response.maskedCardNumber);
        }

        // Cada tipo de transaccion sin un campo que exige: EV; con el campo: la transaccion sale.
        [Theory]
        [InlineData("AUTHORIZATION terminalId=T1 totalAmount=1", "invoice=F1")]
        [InlineData("sale terminalId=T1 totalAmount=1", "invoice=F1")]
        [InlineData("REPRINT terminalId=T1", "transactionId=TX1")]
        [InlineData("SALE_AND_CASH terminalId=T1 totalAmount=1 cashAmount=1", "invoice=F1")]
        [InlineData("PAYMENT_PLAN terminalId=T1 totalAmount=1 paymentPlanTerm=3 invoice=F1", "paymentPlan=P1")]
        [InlineData("PREAUTHORIZED_SALE terminalId=T1 totalAmount=1 invoice=F1", "authorizationNumber=A1")]
        [InlineData("CHECK_IN terminalId=T1 totalAmount=1", "invoice=F1")]
        [InlineData("CHECK_OUT terminalId=T1 totalAmount=1", "invoice=F1")]
        [InlineData("REFUND terminalId=T1 totalAmount=1", "invoice=F1")]
        [InlineData("PAYMENT terminalId=T1 totalAmount=1 currency=1 invoice=F1", "paymentType=CASH")]
        [InlineData("BALANCE_INQUIRY invoice=F1", "terminalId=T1")]
        [InlineData("CASH_ADVANCE terminalId=T1 totalAmount=1 invoice=F1", "currency=1")]
        [InlineData("REMITTANCE terminalId=T1 remittanceCode=R1 invoice=F1", "clientId=C1")]
        [InlineData("RECHARGE terminalId=T1 totalAmount=1 invoice=F1", "phoneNumber=55550000")]
        [InlineData("POINTS terminalId=T1 totalAmount=1 invoice=F1", "pointsPlan=PP1")]
        [InlineData("POINTS_INQUIRY terminalId=T1 pointsPlan=PP1", "invoice=F1")]
        [InlineData("OFFLINE_SALE terminalId=T1 totalAmount=1 localDate=20261211 authorizationNumber=A1 invoice=F1", "localTime=101010")]
        [InlineData("OFFLINE_REFUND terminalId=T1 totalAmount=1 localDate=20261211 localTime=101010 invoice=F1", "authorizationNumber=A1")]
        [InlineData("VOID terminalId=T1", "systemTraceNumber=000001")]
        [InlineData("REVERSE terminalId=T1", "invoice=F1")]
        [InlineData("ADJUST terminalId=T1 totalAmount=1 authorizationNumber=A1 referenceNumber=R1", "systemTraceNumber=000001")]
        [InlineData("SALE_COMPLETION terminalId=T1", "transactionId=TX1")]
        [InlineData("BATCH_INQUIRY", "terminalId=T1")]
        [InlineData("BATCH_SETTLEMENT", "terminalId=T1")]
        [InlineData("VERIFY_CARD", "terminalId=T1")]
        [InlineData("EJECT_CARD", "terminalId=T1")]
        [InlineData("REGISTER_NIT terminalId=T1 invoice=F1", "NITSelected=1234567")]
        [InlineData("DEPOSIT terminalId=T1 totalAmount=1 invoice=F1", "transactionType=SALE")]
        public void CheckData_RequestMissingARequiredField_AnswersEV(string request, string missing)
        {
            // The first word of each case is the transaction type value, so it is prefixed with
            // "transactionType=".
            EMVStreamRequest emv = Request("transactionType=" + request);
            EMVStreamResponse response = Parse(emv.sendData());

            // EV is the validation answer; the request is rejected before any card or transaction
            // data comes back.
            Assert.Equal("EV", response.responseCode);
            Assert.Equal("ERROR DE VALIDACION", response.responseCodeDescription);

            // Set changes only the named property on the same object, so the retry differs from
            // the rejected request by that one field. In the DEPOSIT case the "missing" pair
            // switches the type to SALE, so the retry checks that invoice and totalAmount satisfy
            // SALE.
            Set(emv, missing);
            Assert.Equal("00", Parse(emv.sendData()).responseCode);
        }

        [Fact]
        public void VerifyCard_KeptInTheDevice_IsUsedByTheNextSaleOnly()
        {
            // keepCardDevice stays true on this object for every later call, because Set never
            // resets it.
            EMVStreamRequest emv = Request("transactionType=VERIFY_CARD terminalId=T0000001 keepCardDevice=true");
            EMVStreamResponse card = Parse(emv.sendData());
            Assert.Equal("2", card.rTrnInputType);

            // Fields in the serialized request are written as name:value separated by semicolons,
            // so matching ";name:value;" ties each value to its field.
            Set(emv, "transactionType=SALE terminalId=T0000001 invoice=F003 totalAmount=50.00");
            string sale = emv.getJsonRequest();
            Assert.Contains(";track2:" + card.track2 + ";", sale);
            Assert.Contains(";keyLabel:" + card.keyLabel + ";", sale);
            Assert.Contains(";rTrnInputType:2;", sale);
            // The masked number must come from the kept track2, because this sale has no
            // accountNumber.
            EMVStreamResponse response = Parse(emv.sendData());
            Assert.Equal("00", response.responseCode);
            Assert.Equal(card.maskedCardNumber, response.maskedCardNumber);

            // A second sale on the same object must no longer carry the card data, so the kept
            // card is used by one sale only.
            Set(emv, "transactionType=SALE terminalId=T0000001 invoice=F004 totalAmount=50.00");
            string next = emv.getJsonRequest();
            Assert.DoesNotContain("track2:", next);
            Assert.DoesNotContain("keyLabel:", next);
        }

        [Fact]
        public void Sale_WithTerminals_EndsWithTheirJsonInHex()
        {
            EMVStreamRequest emv = Request("transactionType=SALE terminalId=T0000001 invoice=F005 totalAmount=10.00");
            // The Terminals list is sent as the last field of the request.
            emv.Terminals.Terminals.Add(new Terminal { ID = "T0000002", Label = "CAJA 2", TransactionType = "SALE" });

            string request = emv.getJsonRequest();
            // The regex anchors List to the end of the request, right after keepCardDevice:OFF,
            // and requires uppercase hex digits only.
            Assert.Matches("keepCardDevice:OFF;List:[0-9A-F]+$", request);
            // Six is the length of ";List:", so hex starts at the first digit.
            string hex = request.Substring(request.IndexOf(";List:") + 6);
            // Each pair of hex digits becomes one byte; for example, "4A" becomes 74. The bytes
            // are then read as UTF-8 JSON.
            byte[] json = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            // Single also asserts that exactly one terminal was serialized.
            Terminal terminal = new JavaScriptSerializer().Deserialize<TerminalRequest>(Encoding.UTF8.GetString(json)).Terminals.Single();
            Assert.Equal("T0000002", terminal.ID);
            Assert.Equal("CAJA 2", terminal.Label);
        }

        [Fact]
        public void SilentSdk_AnswersCE_OrTheSavedTransactionResult()
        {
            string dir = Path.Combine(libraryDir, "sdk-silent");
            string saved = Path.Combine(dir, "transactionResult.dat");
            // ACOPLE_EMV_DIR selects the folder the SDK program is run from, so each test can
            // point it at its own prepared folder.
            SetRegistry(environmentKey, "ACOPLE_EMV_DIR", dir);
            try
            {
                // With no saved result in that folder, the expected answer is CE with this exact
                // description.
                EMVStreamResponse response = Parse(Request("transactionType=ECHO_TEST").sendData());
                Assert.Equal("CE", response.responseCode);
                Assert.Equal("SDK Cerrado inesperadamente.", response.errorDescription);

                // A transactionResult.dat holding JSON in the folder becomes the response itself,
                // field by field.
                File.WriteAllText(saved, "{\"responseCode\":\"00\",\"invoice\":\"F006\"}");
                response = Parse(Request("transactionType=ECHO_TEST").sendData());
                Assert.Equal("00", response.responseCode);
                Assert.Equal("F006", response.invoice);
                // The saved result is deleted after it is read, so a second request cannot reuse
                // it.
                Assert.False(File.Exists(saved));
            }
            finally
            {
                RemoveRegistry(environmentKey, "ACOPLE_EMV_DIR");
            }
        }

        [Fact]
        public void VerifyCardWithPin_KeptInTheDevice_SendsPinBlockAndAccTypeOnce()
        {
            SetRegistry(environmentKey, "ACOPLE_EMV_DIR", Path.Combine(libraryDir, "sdk-pin"));
            try
            {
                EMVStreamRequest emv = Request("transactionType=VERIFY_CARD terminalId=T0000001 keepCardDevice=true");
                // Input type 3 here, instead of 2 as in the plain card test, is what makes the
                // sale carry pinBlock and accType.
                Assert.Equal("3", Parse(emv.sendData()).rTrnInputType);

                Set(emv, "transactionType=SALE terminalId=T0000001 invoice=F007 totalAmount=50.00");
                string sale = emv.getJsonRequest();
                // The PIN block is only compared as received, never interpreted.
                Assert.Contains(";pinBlock:9F1C22AB77E0D431;", sale);
                Assert.Contains(";accType:10;", sale);
                emv.sendData();

                // As with track2, the PIN data is sent with the next sale only and is gone from
                // the one after it.
                Set(emv, "transactionType=SALE terminalId=T0000001 invoice=F008 totalAmount=50.00");
                string next = emv.getJsonRequest();
                Assert.DoesNotContain("pinBlock:", next);
                Assert.DoesNotContain("accType:", next);
            }
            finally
            {
                RemoveRegistry(environmentKey, "ACOPLE_EMV_DIR");
            }
        }

        [Fact]
        public void SdkPastEmvTime_AnswersCE_ALargeAnswerInTimeIsRead()
        {
            SetRegistry(environmentKey, "ACOPLE_EMV_DIR", Path.Combine(libraryDir, "sdk-slow"));
            // EMV_TIME is stored as a string, like ACOPLE_EMV_DIR; the first request is expected
            // to exceed it and the second to finish within it.
            SetRegistry(environmentKey, "EMV_TIME", "3000");
            try
            {
                EMVStreamResponse response = Parse(Request("transactionType=ECHO_TEST").sendData());
                Assert.Equal("CE", response.responseCode);
                Assert.Equal("El proceso finalizo inesperadamente.", response.errorDescription);

                // The same EMV_TIME applies here, so an answer that arrives in time is read whole
                // even when it is long.
                SetRegistry(environmentKey, "ACOPLE_EMV_DIR", Path.Combine(libraryDir, "sdk-large"));
                response = Parse(Request("transactionType=ECHO_TEST").sendData());
                Assert.Equal("00", response.responseCode);
                // The voucher must keep all 100000 characters, so the output was not cut short.
                Assert.Equal(100000, response.voucher.Length);
            }
            finally
            {
                RemoveRegistry(environmentKey, "ACOPLE_EMV_DIR");
                RemoveRegistry(environmentKey, "EMV_TIME");
            }
        }

        [Fact]
        public void MissingSdk_AnswersCEWithoutADialog()
        {
            // The folder holds no SDK program, and the test expects the failure to come back as a
            // CE response instead of an exception from sendData.
            SetRegistry(environmentKey, "ACOPLE_EMV_DIR", Path.Combine(libraryDir, "sin-sdk"));
            try
            {
                EMVStreamResponse response = Parse(Request("transactionType=ECHO_TEST").sendData());
                Assert.Equal("CE", response.responseCode);
                // Only the prefix is checked, because the rest is the exception message.
                Assert.StartsWith("EXCEPTION: ", response.errorDescription);
            }
            finally
            {
                RemoveRegistry(environmentKey, "ACOPLE_EMV_DIR");
            }
        }

        [Fact]
        public void Signature_BecomesSignatureImageAndIsRemoved()
        {
            // The file is written beside the library, where the request looks for it after the
            // call.
            string signature = Path.Combine(libraryDir, "tempSignature.dat");
            File.WriteAllText(signature, "FIRMA0102");

            Assert.Equal("FIRMA0102", Parse(Request("transactionType=ECHO_TEST").sendData()).signatureImage);
            // The file is consumed, so the next request will not attach the same signature.
            Assert.False(File.Exists(signature));
        }

        [Fact]
        public void LogS_WritesTheSdkPathToTheDailyLog()
        {
            DateTime now = DateTime.Now;
            // The path is relative to the current directory, and month and day are not
            // zero-padded: month 3 and day 5 give "_3_5".
            string log = "Logs/ErrorLogs_" + now.Year + "_" + now.Month + "_" + now.Day + ".log";
            SetRegistry(logKey, "Log", "S");
            try
            {
                Request("transactionType=ECHO_TEST").sendData();
                // With Log set to S, the log holds the SDK program path built from the library
                // folder with a forward slash.
                Assert.Contains(libraryDir + "/PELNODEX.EMV.InteropEXE.exe", File.ReadAllText(log));
            }
            finally
            {
                RemoveRegistry(logKey, "Log");
                File.Delete(log);
            }
        }

        [Fact]
        public void ManualCard_SendsItsSecurityCode_AndNeedsNoEnter()
        {
            // A SALE without an invoice, so the first send fails validation while the manual card
            // fields are already set.
            EMVStreamRequest emv = Request("transactionType=SALE terminalId=T0000001 totalAmount=10.00 accountNumber=4000123412341234 expirationDate=2812 securityCode=123");

            Assert.Equal("EV", Parse(emv.sendData()).responseCode);
            // getaccstat is already true after a rejected send.
            Assert.True(emv.getaccstat());

            Set(emv, "invoice=F009");
            // The manual card is sent as entry mode MNL together with its security code and a
            // securityCodeEntry of 1.
            Assert.Contains(";entryMode:MNL;securityCode:123;securityCodeEntry:1;", emv.getJsonRequest());
            Assert.Equal("00", Parse(emv.sendData()).responseCode);
            Assert.True(emv.getaccstat());

            // This Set leaves accountNumber, expirationDate and securityCode untouched, yet
            // getaccstat is expected to be false after the send.
            Set(emv, "transactionType=SALE terminalId=T0000001 invoice=F010 totalAmount=10.00");
            emv.sendData();
            Assert.False(emv.getaccstat());
        }

        // Asigna las propiedades por su nombre, como lo hace un cliente COM.
        static EMVStreamRequest Request(string pairs)
        {
            EMVStreamRequest request = new EMVStreamRequest();
            Set(request, pairs);
            return request;
        }

        /// <summary>
        /// Splits on single spaces only, so a double space yields an empty name and GetProperty
        /// returns null. A pair without "=" makes field[1] throw.
        /// </summary>
        static void Set(EMVStreamRequest request, string pairs)
        {
            foreach (string pair in pairs.Split(' '))
            {
                // A limit of 2 keeps any later "=" inside the value.
                string[] field = pair.Split(new[] { '=' }, 2);
                PropertyInfo property = typeof(EMVStreamRequest).GetProperty(field[0]);
                // bool properties need "true" or "false", case-insensitive; all others take the
                // raw string.
                property.SetValue(request, property.PropertyType == typeof(bool) ? (object)bool.Parse(field[1]) : field[1]);
            }
        }

        static EMVStreamResponse Parse(string xml)
        {
            // sendData returns XML that maps directly onto EMVStreamResponse.
            return (EMVStreamResponse)new XmlSerializer(typeof(EMVStreamResponse)).Deserialize(new StringReader(xml));
        }

        static void SetRegistry(string key, string name, string value)
        {
            // CreateSubKey opens the key for writing, creating it when absent.
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
                registryKey.SetValue(name, value);
        }

        static void RemoveRegistry(string key, string name)
        {
            // Passing false makes DeleteValue a no-op when the value is already gone.
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key, true))
                registryKey.DeleteValue(name, false);
        }
    }
}
