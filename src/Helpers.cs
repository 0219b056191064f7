/*
 * Converts text into XElement documents made of a "doc" root with one "left" element per printed
 * line. ReceiptToXElement first strips characters XML cannot hold, then splits the text into
 * lines. JSONPurchaseParamsToXElement builds fixed, labelled lines from a dynamic purchase result.
 * RemoveInvalidXmlChars is the filter the receipt path uses.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Resto.Front.Api;
using static RenviNo.SyrvePOS.SmartTerminalPlugin.Properties.Settings;

namespace RenviNo.SyrvePOS.SmartTerminalPlugin
{
    public static class Helpers
    {
        public static XElement ReceiptToXElement(string receiptText)
        {
            // Filtering runs before the emptiness check, so null becomes an empty string and
            // throws ArgumentException below. Text made only of dropped control characters is
            // rejected too.
            receiptText = RemoveInvalidXmlChars(receiptText);
            if (String.IsNullOrWhiteSpace(receiptText))
                throw new ArgumentException(
                    "Receipt text cannot be null or empty.", nameof(receiptText));

            var xmlDoc = new XElement("doc");
            var lines = receiptText.Split('\n');
            foreach (var item in lines)
            {
                // Splitting on '\n' and trimming '\r' handles both LF and CRLF endings: "A\r\nB"
                // yields lines "A" and "B", and a trailing newline adds one empty line.
                xmlDoc.Add(new XElement("left", item.Trim('\r')));
            }
            return xmlDoc;
        }

        public static XElement JSONPurchaseParamsToXElement(dynamic @params)
        {

            // Each value is cast to string at runtime through the dynamic binder, and the six
            // lines always come in this order after their fixed labels.
            return new XElement("doc",
                new XElement("left", "Ідентифікатор Еквайра:  " + (string)@params.bankAcquirer),
                new XElement("left", "ЕПЗ:  " + (string)@params.pan),
                new XElement("left", "Термінал № " + (string)@params.terminalId),
                new XElement("left", "ПЛАТІЖНА СИСТЕМА:  " + (string)@params.paymentSystem),
                new XElement("left", "КОД АВТОРИЗАЦІЇ:  " + (string)@params.approvalCode),
                new XElement("left", "RRN:  " + (string)@params.rrn)
            );
        }


        public static string RemoveInvalidXmlChars(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;

            StringBuilder sb = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                // Допустимые символы в XML (https://www.w3.org/TR/xml/#charsets); 0x10000-0x10FFFF
                // stand as surrogate pairs, whose halves are kept only together.
                if (c == 0x9 || c == 0xA || c == 0xD ||
                    (c >= 0x20 && c <= 0xD7FF) ||
                    (c >= 0xE000 && c <= 0xFFFD) ||
                    char.IsSurrogatePair(input, i) || (i > 0 && char.IsSurrogatePair(input, i - 1)))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

    }
}
