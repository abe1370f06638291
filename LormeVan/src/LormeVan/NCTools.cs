/*
 * Turns invoice objects into XML files and back, builds and signs the original string of an
 * invoice XML, and sends mail with attachments over SMTP. The two genera_tmp methods serialize a
 * Comprobante with fixed namespace prefixes into a string through StringWriterWithEncoding, then
 * write it to disk. cadena_org reads such a file back through an XSLT and hands the result to
 * SelloDigital for sealing. EnviaMail takes per-message data through its constructor but reads the
 * SMTP host, port and credentials from static fields, so those must be set before any send.
 * CfditoPDF and CfditoPDF33 load a saved XML file into Comprobante or Comprobante3.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Net.Mail;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.CodeDom;

namespace LormeVan
{
    public class NCTools
    {

        /// <summary>
        /// Only the fourth out value of leerCER, the certificate number, is returned; the other
        /// three outputs are discarded.
        /// </summary>
        public static string No_Cert(String cert)
        {
            SelloDigital.leerCER(cert, out _, out _, out _, out String NoCert);
            return NoCert;
        }

        /// <summary>
        /// Serializes CFDI with the xsi and cfdi prefixes and writes it to ruta\archivo, creating
        /// the folder first if it is absent; WriteAllText replaces any existing file of that name.
        /// </summary>
        public static void genera_tmp_factura(Comprobante CFDI, string ruta, string archivo)
        {
            string cade = "";
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            ns.Add("cfdi", "http://www.sat.gob.mx/cfd/4");

            XmlSerializer Xml_serializador = new XmlSerializer(typeof(Comprobante));

            // A plain StringWriter reports UTF-16, which the XML declaration would then state;
            // this writer makes the declaration say UTF-8.
            using (StringWriterWithEncoding str = new StringWriterWithEncoding(Encoding.UTF8))
            {

                using (XmlWriter writer = new XmlTextWriter(str))
                {
                    Xml_serializador.Serialize(writer, CFDI, ns);
                    cade = str.ToString();
                }
            }

            if (!System.IO.Directory.Exists(ruta))
            {
                System.IO.Directory.CreateDirectory(ruta);
            }

            System.IO.File.WriteAllText(ruta + "\\" + archivo, cade);

        }

        /// <summary>
        /// Same steps as genera_tmp_factura, plus the pago20 prefix so payment complement elements
        /// are written with that prefix instead of a generated one.
        /// </summary>
        public static void genera_tmp_pagos(Comprobante CFDI, string ruta, string  archivo)
        {
            string cade = "";
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("xsi", "http://www.w3.org/2001/XMLSchema-instance");

            ns.Add("cfdi", "http://www.sat.gob.mx/cfd/4");
            ns.Add("pago20", "http://www.sat.gob.mx/Pagos20");

            XmlSerializer Xml_serializador = new XmlSerializer(typeof(Comprobante));

            using (StringWriterWithEncoding str = new StringWriterWithEncoding(Encoding.UTF8))
            {

                using (XmlWriter writer = new XmlTextWriter(str))
                {
                    Xml_serializador.Serialize(writer, CFDI, ns);
                    cade = str.ToString();
                }
            }

            if (!System.IO.Directory.Exists(ruta))
            {
                System.IO.Directory.CreateDirectory(ruta);
            }



            System.IO.File.WriteAllText(ruta + "\\" + archivo, cade);
        }

        /// <summary>
        /// Returns three strings: [0] the original string produced by the XSLT from the XML file at
        /// xmlpath, [1] the result of Certificado for cerp, and [2] the seal that Sellar computes
        /// over that same original string with keyp and cvec.
        /// </summary>
        public static string[] cadena_org(string xmlpath, string cerp, string keyp, string cvec)
        {
            string[] detsal = new string[3];

            //STEP 1 Generar cadena de origen..
            string file = AppDomain.CurrentDomain.BaseDirectory + @"\Include\cadenaoriginal_4_0.xslt";

            // The true argument turns on XSLT debugging, and the stylesheet is loaded again on
            // every call.
            var myXslTrans = new XslCompiledTransform(true);
            myXslTrans.Load(file);


            string co = "";

            using (StringWriter swriter = new StringWriter())
            {
                using (XmlWriter xwriter = XmlWriter.Create(swriter, myXslTrans.OutputSettings)) // use OutputSettings of xsl, so it can be output as HTML
                {
                    myXslTrans.Transform(xmlpath, xwriter);
                    co = swriter.ToString();
                    detsal[0] = co;
                }
            }



            SelloDigital cer = new SelloDigital();
            detsal[1] = cer.Certificado(cerp);
            detsal[2] = cer.Sellar(co, keyp, cvec);

            return detsal;
        }

        /// <summary>
        /// To, Message, Subject and the attachment list belong to one instance, while DE, PASS,
        /// host and puerto are static and shared by every instance.
        /// </summary>
        public class EnviaMail
        {
            private String To;
            private String Message;
            private String Subject;
            public static String DE;
            public static String PASS;
            public static String host;
            public static String puerto; 
            private MailMessage Email;

            private String From = "";

            private List<String> Archivo = new List<String>();

            public String error = "";


            /// <summary>
            /// A null ArchivoPedido_ means no attachments. FROM is used as the sender address for
            /// the message.
            /// </summary>
            public EnviaMail(String FROM, String Para, String Mensaje, String Asunto, List<String> ArchivoPedido_ = null)
            {
                From = FROM;
                To = Para;
                Message = Mensaje;
                Subject = Asunto;
                Archivo = ArchivoPedido_;
            }

            public bool enviaMail()
            {

                // Values made only of whitespace count as empty. This check runs before the try,
                // so on failure it only sets error and returns false without creating any mail
                // object.
                if (To.Trim().Equals("") || Message.Trim().Equals("") || Subject.Trim().Equals(""))
                {
                    error = "El mail, el asunto y el mensaje son obligatorios";
                    return false;
                }
                try
                {
                    Email = new MailMessage(From, To, Subject, Message);

                    if (Archivo != null)
                    {
                        foreach (String Ar in Archivo)
                        {
                            // Paths that do not exist are skipped without notice, so the mail is
                            // still sent with the remaining files.
                            if (System.IO.File.Exists(Ar))
                            {
                                Email.Attachments.Add(new Attachment(Ar));
                            }
                        }
                    }

                    Email.IsBodyHtml = true;
                    Email.From = new MailAddress(From);
                    // Configuracion del SMTP
                    SmtpClient smtp = new SmtpClient(host)
                    {
                        EnableSsl = true, UseDefaultCredentials = false, Host = host, Port = Int32.Parse(puerto), Credentials = new System.Net.NetworkCredential(DE, PASS)
                    };

                    // The client is disposed even when Send throws; the exception then reaches the
                    // outer catch.
                    try
                    {
                        smtp.Send(Email);
                    }
                    finally
                    {
                        smtp.Dispose();
                    }

                    return true;

                }
                catch (Exception ex)
                {
                    // An Int32.Parse failure on puerto, an invalid address or an SMTP error all
                    // end here. The caller reads the text from error.
                    error = "Ocurrio un error: " + ex.Message;
                    return false;
                }
                finally
                {
                    // Disposing the message also releases the attachment files it opened.
                    if (Email != null)
                    {
                        Email.Dispose();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Overrides Encoding so an XmlWriter built on this writer declares the given encoding while
    /// the text stays in memory.
    /// </summary>
    public class StringWriterWithEncoding : StringWriter
    {
        private readonly Encoding m_Encoding;

        public StringWriterWithEncoding(Encoding encoding)
        {
            m_Encoding = encoding;
        }

        public override Encoding Encoding
        {
            get { return m_Encoding; }
        }
    }

    public class CfditoPDF
    {
        /// <summary>
        /// After the main deserialization, each raw element in Complemento.Any is checked by name.
        /// Names containing TimbreFiscalDigital or Pagos are deserialized again from their OuterXml
        /// into the matching property. Contains is used because the name keeps its prefix, for
        /// example "tfd:TimbreFiscalDigital". If two elements match the same type, the later one
        /// wins.
        /// </summary>
        public static Comprobante CTP(String ruta)
        {

            Comprobante CFDT;
            Type tipoObjeto = typeof(Comprobante);
            // Crea el objeto XmlSerializer, usando el tipo de objeto.
            System.Xml.Serialization.XmlSerializer ser;
            ser = new System.Xml.Serialization.XmlSerializer(tipoObjeto);

            using (StreamReader reader = new StreamReader(ruta))
            {
                CFDT = (Comprobante)ser.Deserialize(reader);

                foreach (XmlElement i in CFDT.Complemento.Any)
                {
                    // Writes every complement element name to the console.
                    Console.WriteLine(i.Name);
                    if (i.Name.Contains("TimbreFiscalDigital"))
                    {
                        XmlSerializer tfd = new XmlSerializer(typeof(TimbreFiscalDigital));

                        using (StringReader alumnoReader = new StringReader(i.OuterXml))
                        {
                            CFDT.TimbreFiscalDigital = (TimbreFiscalDigital)tfd.Deserialize(alumnoReader);
                        }
                    }

                    if (i.Name.Contains("Pagos"))
                    {
                        XmlSerializer pag = new XmlSerializer(typeof(Pagos));

                        using (StringReader alumnoReader = new StringReader(i.OuterXml))
                        {
                            CFDT.ComplementoPagos = (Pagos)pag.Deserialize(alumnoReader);
                        }
                    }
                }

            }

            return CFDT;
        }

    }


        public class CfditoPDF33
    {
        /// <summary>
        /// Only deserializes the file. Unlike CTP for Comprobante, it does not read complements
        /// into typed properties.
        /// </summary>
        public static Comprobante3 CTP(String ruta)
        {

            Comprobante3 CFDT;
            // Crea el objeto XmlSerializer, usando el tipo de objeto.
            System.Xml.Serialization.XmlSerializer ser;

            ser = new System.Xml.Serialization.XmlSerializer(typeof(Comprobante3));

            using (StreamReader reader = new StreamReader(ruta))
            {
                CFDT = (Comprobante3)ser.Deserialize(reader);
            }
            return CFDT;
        }

    }

}
