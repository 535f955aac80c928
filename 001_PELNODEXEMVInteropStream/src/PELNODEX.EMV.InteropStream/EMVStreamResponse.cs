using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace PELNODEX.EMV.InteropStream
{
    /**
* Clase principal de trabajo
*/
    [Guid("B584E290-294F-4D99-A891-F7BF59A16295")]//Este GUID debe actualizarse en el REG file adicionalmente.
    [ComVisible(true)]
    [ProgId("PELNODEX.EMV.InteropStream.EMVStreamResponse")]
    [Serializable()]
    public class EMVStreamResponse
    {
        /** Codigo de respuesta para la transacción */
        public string responseCode;
        /** Descripcion del codigo de respuesta de la transacción. */
        public string responseCodeDescription;
        /// <summary>
        /// Every member is a string or a list of strings, amounts, counts and dates included.
        /// Nothing here parses, validates or formats values, so callers convert and check them, and
        /// unset members stay null.
        /// </summary>
        public string acqNumber;
        /** Numero de autorización que regreso el host. Puede estar vacio en caso de error. */
        public string authorizationNumber;
        /** Resultado de validación de AVS relacionado a la direccion */
        public string addressValidation;
        /** Resultado de validación de AVS */
        public string avsValidation;
        /** Saldo final de la cuenta / Contrato */
        public string balanceAmount;
        /** Tipo de tarjeta procesada. */
        public string cardBrand;
        /** Cajero que procesa la transacción */
        public string cashier;
        /** Informacionn de confirmacion de email */
        public string clientEmail;
        /** Código de confirmación de la transacción */
        public string confirmNumber;
        /** Descripción detallada de la situación especifica que codigo de respuesta que regresó la transacción */
        public string detResponseCodeDescription;
        /** Codificación de la situación especifica para codigo de respuesta que regresó la transacción */
        public string detResponseCode;
        /** Marca que conlleva la información del Authentication ID (Android Pay) */
        public string FBFLabel;
        /** Estimación de fraude regresado por RCS */
        public string fraudScore;
        /** Información del mensaje de la transacción */
        public string giftMessage;
        /** Hora de proceso por el host */
        public string hostTime;
        /** Fecha de proceso por el host */
        public string hostDate;
        /** Información enviada por el host para la transacción se retorna en HEX en formato TLV según Tag code */
        public string iccHostTags;
        /** Monto de saldo del contrato en RTN */
        public string inquiryAmount1;
        /** Monto de recargos del contrato en RTN */
        public string inquiryAmount2;
        /** Monto de creditos del contrato en RTN */
        public string inquiryAmount3;
        /** Monto de saldo de contado para cancelar del contrato en RTN */
        public string inquiryAmount4;
        /** Monto de NIA primero pago del contrato en RTN */
        public string inquiryAmount5;
        /** Monto del pago mínimo del contrato en RTN */
        public string inquiryAmount6;
        /** Monto del pago de recargos del contrato en RTN */
        public string inquiryAmount7;
        /** Monto total por cobrar del contrato en RTN */
        public string inquiryAmount8;
        /** Fecha para pagar saldo contado cancelar el perido en el contrato */
        public string inquiryCashPayDate;
        /** Moneda del primer registro de saldo(local) en el contrato */
        public string inquiryCurrency1;
        /** Moneda del primer registro de saldo(extrangera) en el contrato */
        public string inquiryCurrency2;
        /** Tipo de contrato 1=Local 2=Otra Moneda 3=Dual(Local y otra moneda) */
        public string inquiryType;
        /** Fecha para pagar el saldo minimo del contrato */
        public string inquiryMinPayDate;
        /** Número de referencia de la transacción. El dato No. Factura no es guardado en nuestro sistema, es sólo colocado en el reporte. */ 
        public string invoice;
        /** Número de tarjeta mascarado a mostrar en caso de una transaccion con tarjeta */
        public string maskedCardNumber;
        /** Codigo de orden relacionada a la transaccion */
        public string orderId;
        /** Numero de orden para relacionar la transaccion */ 
        public string orderNumber;
        /** Codigo de promocion corresponde a BIN de tarjeta de cobranding - bonus promotion */
        public string cobrandingCode { get; set; }
        /** Numero de referencia para la gestion de facturacion electronica */
        public string referenceNumber;
        /** Monto de devoluciones de venta */
        public string refundsAmount;
        /** Transacciones de devoluciones de venta */
        public string refundsTransactions;
        /** Monto de ventas procesadas */
        public string salesAmount;
        /** Monto de impuesto en venta con tarjeta de debito */
        public string salesTax;
        /** Excento de impuesto */
        public string salesTaxDiscount;
        /** Monto de propina en venta con tarjeta de defido*/
        public string salesTip;
        /** Transacciones de venta procesadas */
        public string salesTransactions;
        /** Se utiliza para colocar información adicional de manera opcional */
        public string securityCodeValidation;
        /** System Trace Number enviado al host */
        public string systemTraceNumber;
        /** Excento de impuesto en ventas con tarjeta de debido */
        public string taxDiscount;
        /** Numero de caja */
        public string till;
        /** Id unico de ejecutividad de caja */
        public string transactionId;
        /** Información de validación del codigo postal */
        public string zipCodeValidation;
        /** Metodo de entrada de datos de la tarjeta */
        public string entryMode;
         /** Lista donde se imprimira el detalle de la transaccion */
        public List<string> printTags;
        /** Transaccion TAG 75 */
        public string voucher;
        /** Codigo que identifica que tipo de transaccion procesada */
        public string rTrnInputType;
        /** Numero de cuenta mascarado de la tarjeta. */
        public string accountNumber;
        /** Fecha de vencimiento de la tarjeta. */
        public string expDate;
        /** Descripción del código de error hostigrafico. */
        public string errorDescription;
        /** Información track uno de la tarjeta mascarado. */
        public string track1;
        /** Información track dos de la tarjeta mascarado. */
        public string track2;
        /** Información del PINPAD que acepto y proceso el PIN DUKPT. */
        public string keyLabel;
        /// <summary>
        /// Members have no validation or defaults. Whatever is assigned, null or an empty string
        /// included, is what callers and any serializer see.
        /// </summary>
        public string serviceCode;
        /** Información de la marca de tarjeta procesada Application Label Tag 'FROM Card'. Evaluar código de aplicación y lógica por tarjeta para procesar TAGS de la transacción. */
        public string appLabel;
        /** Información de el tipo de cuenta seleccionada del cuentahabiente nACC1 */
        public string accType;
        /** Informacion que se utiliza en la impresion de la moneda cuando el monto de la transacción sea soportada por la moneda local de el verifone */
        public string currencyVoucher;
        /** Información que describe el NIT seleccionado en la transaccion para el proceso del fel */
        public string NITSelected;
        /** Descripción del Código del tipo de transacción del campo 11, posición de caracter 2,3 Contiene los siguientes valores C:Custodia I:inquiry R:reverso P:procesada V:void */
        public string printVoucher;
        /** Firma para el proceso de apertura y cierre de sesión */
        public string signature { get; set; }
        /// <summary>
        /// Held as plain text like the host date and time fields, so no unit or format is enforced.
        /// Anyone comparing or summing it must parse it first and cope with null.
        /// </summary>
        public string trnTotalTime;
        /// <summary>
        /// Most members are public fields, but this one and a few others are auto-properties.
        /// Serializers that go by member name reach both kinds the same way, so renaming any member
        /// changes the name callers see.
        /// </summary>
        public string signatureImage { get; set; }
        /// <summary>
        /// Separate from responseCodeDescription, detResponseCodeDescription and errorDescription.
        /// Nothing here keeps them in step, so each must be read on its own.
        /// </summary>
        public string message;
        /** Nombre del cliente */
        public string clientName;
        /** Nombre del propietario de la tarjeta */
        public string cardHolderName;
        /** Bloque del PIN encriptado */
        public string pinBlock;
        /** Valor del PAN mascarado */
        public string maskPAN;
        /** Porcentaje descuento por promociones bonus cobranding */
        public string discountPercentage { get; set; }
        /** Manto de descuento por promociones bonus cobranding */
        public string discountAmount { get; set; }
        /// <summary>
        /// Member names are used with their exact casing when bound by name. This upper-case name,
        /// FBFLabel and NITSelected differ from the camel-case majority and must be matched as
        /// written.
        /// </summary>
        public string KSN;
    }
}
