// Sustituto del programa del SDK EMV del fabricante (PELNODEX.EMV.InteropEXE.exe), que maneja el
// lector de tarjetas y el PIN pad y habla con el host de autorizacion del banco. Aqui no hay lector,
// PIN pad ni host: el sustituto aprueba cada peticion y arma la respuesta con los datos de la peticion
// y de la tarjeta que tiene en su lector.
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace PELNODEX.EMV.InteropEXE
{
    class Program
    {
        // Tarjeta que esta en el lector
        const string cardNumber = "4111111111111111";
        const string cardExpiration = "2812";
        const string cardServiceCode = "201";
        const string cardHolder = "PRUEBA/TARJETA";

        static void Main(string[] args)
        {
            // La peticion llega sin comillas como nombre:valor;nombre:valor;...
            Dictionary<string, string> request = new Dictionary<string, string>();
            foreach (string field in String.Join(" ", args).Split(';'))
            {
                int separator = field.IndexOf(':');
                if (separator > 0)
                    request[field.Substring(0, separator)] = field.Substring(separator + 1);
            }

            Random random = new Random();
            Dictionary<string, object> response = new Dictionary<string, object>();
            response["responseCode"] = "00";
            response["responseCodeDescription"] = "APROBADA";
            foreach (string name in new[] { "invoice", "cashier", "till", "orderId", "orderNumber" })
            {
                if (request.ContainsKey(name))
                    response[name] = request[name];
            }
            response["authorizationNumber"] = getValue(request, "authorizationNumber", random.Next(1000000).ToString("D6"));
            response["referenceNumber"] = getValue(request, "referenceNumber", DateTime.Now.ToString("yyMMddHHmmss"));
            response["systemTraceNumber"] = getValue(request, "systemTraceNumber", random.Next(1000000).ToString("D6"));
            response["transactionId"] = getValue(request, "transactionId", Guid.NewGuid().ToString("N").Substring(0, 16).ToUpper());
            response["hostDate"] = DateTime.Now.ToString("MMddyyyy");
            response["hostTime"] = DateTime.Now.ToString("HHmmss");
            if (request.ContainsKey("totalAmount"))
                response["salesAmount"] = request["totalAmount"];

            string track2 = getValue(request, "track2", "");
            if (getValue(request, "transactionType", "") == "VERIFY_CARD")
            {
                // Lectura de la tarjeta que esta en el lector
                track2 = cardNumber + "=" + cardExpiration + cardServiceCode + "0000000000";
                response["rTrnInputType"] = "2";
                response["track1"] = "B" + cardNumber + "^" + cardHolder + "^" + cardExpiration + cardServiceCode + "0000000000";
                response["track2"] = track2;
                response["keyLabel"] = "PINPAD01";
                response["serviceCode"] = cardServiceCode;
                response["appLabel"] = "VISA CREDITO";
                response["pinBlock"] = "";
                response["accType"] = "";
            }

            string pan = getValue(request, "accountNumber", track2.TrimStart(';').Split('=')[0]);
            if (pan != "")
            {
                int visible = Math.Max(pan.Length - 4, 0);
                response["maskedCardNumber"] = new string('*', visible) + pan.Substring(visible);
            }

            Console.WriteLine(new JavaScriptSerializer().Serialize(response));
        }

        // Valor de la peticion, o el valor dado cuando la peticion no lo trae.
        static string getValue(Dictionary<string, string> request, string name, string otherwise)
        {
            string value;
            if (request.TryGetValue(name, out value) && value != "")
                return value;
            return otherwise;
        }
    }
}
