using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;

namespace TView
{
	/// <summary>
	/// This class encrypts and decrypts TView data, as well as read and write the files to the HDD.
	/// 
	/// Encryption is AES 128-bit.
	/// </summary>
	public class txv
	{
        /// <summary>
        /// File version format.  Different constants are populated into the Root XML element.
        /// 0x00 - version not stated.  Information possibly corrupt
        /// 0x01 - first TXV version that encrypts PWM data
        /// </summary>
        private static int version = 0x01;

        // For encryption, parameters needed to generate key
        private static string HashAlgorithm = "SHA1";
        /// <summary>
        /// Salt and InitialVector are converted with ASCII encoding, one byte per character, so
        /// editing either string changes the key or IV and existing files will no longer decrypt or
        /// verify.
        /// </summary>
        private static string Salt = "81136279328052531";
        private static string InitialVector = "980708130645409716";
        private static int PasswordIterations = 3;
        /// <summary>
        /// The key length is 128 / 8 = 16 bytes. It is used both as the AES key and as the length
        /// of the password hash that is embedded for signing.
        /// </summary>
        private static int KeySize = 128;
        /// <summary>
        /// The shorter write and read overloads pass this value as the encryption password. Files
        /// written through them can only be decrypted with this same value.
        /// </summary>
        private static string no_password = "password";
        /// <summary>
        /// These flags only control what write produces. LoadChart takes its settings from the
        /// feature byte in each file's header, so files written with other settings still load.
        /// </summary>
        private static bool encrypt = true;
        private static bool compress = true;

        /// <summary>
        /// VerifyXml throws this when the document does not hold exactly one Signature element.
        /// LoadChart catches it and marks the chart as unsigned instead of failing the load.
        /// </summary>
        private class FileNotSignedException : Exception
        {
            public FileNotSignedException( string message )
                : base( message )
            {
            }
        }

		/// <summary>
        /// Converts encrypt and compress options into file feature byte.
        /// This is be populated in write at the 4th byte in the header.
        /// </summary>
        /// <param name="compress"> if the file will be compressed</param>
        /// <param name="encrypt">if the file will be encrypted</param>
        /// <returns>byte with 
        /// <list type="">
        ///     <item><description>Bit 0 will contain Encryption Flag.  1 == encrypted XML stream</description> </item>
        ///     <item><description>Bit 1 will contain Compression Flag.  1 == compressed XML stream</description> </item>
        ///     <item><description>Bits 2-7 are RESERVED FOR FUTURE USE.  Do not store any information here!!!</description> </item>
        /// </list ></returns>
        private static Byte GetFeatureByte( bool encrypt, bool compress )
        {
            // For example, encrypt and compress gives 0x03, encrypt only gives 0x01, and neither
            // gives 0x00. Bits 2-7 are always zero.
            return (Byte)( Convert.ToByte( encrypt ) | ( Convert.ToByte( compress ) << 0x1 ) );
        }

		/// <summary>
        /// Gets encryption and compression features option from file feature byte.
        /// This is be read in LoadChart at the 4th byte in the header.
        /// </summary>
        /// <param name="feature_byte"> Byte containing encryption and compression feature flags
        /// <list type="">
        ///     <item><description>Bit 0 will contain Encryption Flag.  1 == encrypted XML stream</description> </item>
        ///     <item><description>Bit 1 will contain Compression Flag.  1 == compressed XML stream</description> </item>
        ///     <item><description>Bits 2-7 are RESERVED FOR FUTURE USE.  Do not store any information here!!!</description> </item>
        /// </list ></param>
        private static void GetFeatures( Byte feature_byte, out bool file_encrypt, out bool file_compress )
        {
            // Only bits 0 and 1 are tested, and any reserved bits are ignored. A value of 0xFF,
            // which is the result of casting ReadByte's -1 at end of file, sets both flags.
            if ( ( feature_byte & 0x1 ) != 0x0 )
                file_encrypt = true;
            else
                file_encrypt = false;
            if ( ( ( feature_byte >> 0x1 ) & 0x1 ) != 0x0 )
                file_compress = true;
            else
                file_compress = false;
        }

        ///<summary>
        /// Derive a key to digitally sign the file
        ///</summary>
        ///<param name="password"> raw password to convert to key bytes </param>
        ///<return> key_bytes </return> 
        private static byte[] GetPasswordHashBytes( string password )
        {
            // With the same password, salt, hash and iteration count this always yields the same
            // 16 bytes. LoadChart repeats this derivation inline, and both must stay identical.
            byte[] salt_bytes = System.Text.Encoding.ASCII.GetBytes( Salt );
            PasswordDeriveBytes Key = new PasswordDeriveBytes( password, salt_bytes, HashAlgorithm, PasswordIterations );
            return Key.GetBytes( KeySize / 8 );
        }

        ///<summary>
        ///
        ///Sign an XML file and load into an XmlDocument
        ///
        ///</summary>
        ///<param name="xmlDoc"> XMLDocument object holding the file we wish to sign </param>
        ///<param name="Key"> Key to sign the file with </param>
        ///<param name="password"> password that will be inserted into document </param>
        private static void SignXml( XmlDocument xmlDoc, RSA Key, string password )
        {
            // This check runs before the document is modified, so a rejected call leaves xmlDoc
            // unchanged.
            if ( xmlDoc == null ) throw new ArgumentException( "xmlDoc" );
            if ( Key == null ) throw new ArgumentException( "Key" );

            // Create a custom node with the password
            XmlNode XMLPass = xmlDoc.CreateNode( XmlNodeType.Element, "", "Password", "MyPassword" );
            // The password hash is appended as a temporary element so that it is covered by the
            // digest but never saved. VerifyXml must rebuild an identical element with the same
            // name, namespace and hash, or the signature will not match.
            XMLPass.InnerText = Convert.ToBase64String( GetPasswordHashBytes( password ) );
            // Import the custom password element...
            XmlNode ImportedXMLPass = xmlDoc.ImportNode( XMLPass, true );
            xmlDoc.DocumentElement.AppendChild( ImportedXMLPass ); //Add custom password node to XMl doc

            SignedXml signedXml = new SignedXml( xmlDoc );

            // Add the key to the SignedXml document. 
            signedXml.SigningKey = Key;

            // Create a reference to be signed
            Reference reference = new Reference();
            // An empty URI references the whole document.
            reference.Uri = "";

            // Add an enveloped transformation to the reference.
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
            // The enveloped transform strips the Signature element before digesting. That is why
            // verification can append the password element after the stored signature and still
            // digest the same content as signing did: Root's children followed by Password.
            reference.AddTransform( env );
            signedXml.AddReference( reference );

            // Compute the signature.
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            XmlElement xmlSig = signedXml.GetXml();

            // Remove the password node and add the Signature node to Xml doc.  
            // This sequence is necessary because the password retrieval saves potential
            // errors do to XmlNode references.  Never use same object for references!!!
            xmlDoc.DocumentElement.RemoveChild( ImportedXMLPass );
            // The signature is appended only after the password element is removed, so the saved
            // file holds the signature but not the password hash.
            xmlDoc.DocumentElement.AppendChild( xmlDoc.ImportNode( (XmlNode)xmlSig, true ) );
        }

        ///<summary>
        ///
        ///Verify a digitally signed XML file.
        ///
        ///</summary>
        ///<param name="Doc"> XMLDocument object holding the file we wish to verify </param>
        ///<param name="Key"> Key to verify file with </param>
        ///<param name="password"> password that will be compared against Xml node </param>
        ///<return n="Verified"> True if verified </return>
        ///<exception> FileNotSignedException if file is not signed </exception>
        private static bool VerifyXml( XmlDocument Doc, RSA Key, string password )
        {
            if ( Doc == null ) throw new ArgumentException( "Doc" );
            if ( Key == null ) throw new ArgumentException( "Key" );

            // Get the signatures of the file.  There MUST be ONLY ONE.
            XmlNodeList SigList = Doc.GetElementsByTagName( "Signature" );

            // Both checks throw before any node is added, so the document is untouched when no
            // signature or several signatures are found.
            if ( SigList.Count <= 0 )
            {
                throw new FileNotSignedException(
                "Verification failed: No Signature was found in the document." );
            }
            else if ( SigList.Count >= 2 )
            {
                throw new FileNotSignedException(
                "Verification failed: More that one signature was found for the document." );
            }

            // Create a custom node with the password
            XmlNode XMLPass = Doc.CreateNode( XmlNodeType.Element, "", "Password", "MyPassword" );
            // The password hash must be the same element that SignXml appended, and it goes last
            // under the root. A different sign_password makes CheckSignature return false, which
            // LoadChart reports as a mismatch.
            XMLPass.InnerText = Convert.ToBase64String( GetPasswordHashBytes( password ) );
            // Import the custom password element...
            XmlNode ImportedXMLPass = Doc.ImportNode( XMLPass, true );
            Doc.DocumentElement.AppendChild( ImportedXMLPass ); //Add password node

            // Create a new SignedXml object and pass it
            // the XML document class.
            SignedXml signedXml = new SignedXml( Doc );

            // Load the signature node.
            signedXml.LoadXml( (XmlElement)SigList[0] );

            // Check the signature unvalidated (i.e. digest transforms)
            // This will automatically compute the signature within.

            bool result = signedXml.CheckSignature( Key );
            // The password element is removed again so that the later re-serialization of the
            // document does not contain the hash and chart.Read never sees it.
            Doc.DocumentElement.RemoveChild( ImportedXMLPass );

            return ( result );
        }

		/// <summary>
		/// Writes a chart to file
		/// </summary>
		/// <param name="chart">The chart to write to file</param>
		/// <param name="filename">File to write chart to</param>
		public static void write( ChartData chart, string filename, string sign_username, string sign_password, string encrypt_password )
		{
			// Streams are recorded from innermost to outermost so that finally can close them in
			// reverse order.
			List<System.IO.Stream> stream_list = new List<System.IO.Stream>();
			try
			{
				// The path is made absolute so that chart.Filename always stores a full path.
				filename = Path.GetFullPath( filename );

				// FileMode.Create truncates an existing file. The header that follows, 'T', 'X',
				// 'V' and the feature byte, is written before any transform, so these four bytes
				// are always stored in plain form for LoadChart to read.
				System.IO.Stream cs = new FileStream( filename, FileMode.Create );
				// File type extension and version stamp
				cs.WriteByte( Convert.ToByte( 'T' ) ); 
				cs.WriteByte( Convert.ToByte( 'X' ) ); 
				cs.WriteByte( Convert.ToByte( 'V' ) ); 
                // features byte
                cs.WriteByte( GetFeatureByte( encrypt, compress ) );
				
				stream_list.Add( cs ); //Push file transform onto list

				if ( encrypt )
				{
                    // Derive a key from the password
                    byte[] Key = GetPasswordHashBytes( encrypt_password );
                    // Create then encryption transform stream.
                    byte[] iv = System.Text.Encoding.ASCII.GetBytes( InitialVector );
                    // The key comes from encrypt_password through the same derivation that is used
                    // for the signing hash.
                    RijndaelManaged RMCrypto = new RijndaelManaged();
					RMCrypto.Mode = CipherMode.CBC;
                    ICryptoTransform transform = RMCrypto.CreateEncryptor( Key, iv );
					cs = new CryptoStream( cs, transform, CryptoStreamMode.Write );

					stream_list.Add( cs ); // Push encryption transform onto list

					chart.IsFileEncrypted = true; // Convey this to application
				}
				else chart.IsFileEncrypted = false; // Convey this to application

                if (compress)
                {
					// Compression wraps the encryption stream, so data is compressed before it is
					// encrypted. LoadChart must therefore decrypt first and then decompress.
					cs = new GZipStream( cs, CompressionMode.Compress ); //Create compression transform
					stream_list.Add( cs ); //Push file transform onto list
                }
                // Create the XML output
                System.IO.MemoryStream Ms = new System.IO.MemoryStream( 65536 );
                // The XML is built in memory first because it has to be parsed and signed before
                // anything reaches the file stream stack.
                XmlTextWriter XMLOut = new XmlTextWriter(Ms, Encoding.UTF8);
                XMLOut.Formatting = Formatting.Indented;
                XMLOut.WriteStartDocument();
                XMLOut.WriteStartElement( "Root" );
				chart.FileVersion = version;
                chart.Username = sign_username;
                // These values are set before serialization, so they are part of the content that
                // gets signed.
                chart.TimeSaved = DateTime.Now; //Save the time
                chart.Write(XMLOut, version);
                XMLOut.WriteEndElement();
                XMLOut.WriteEndDocument();
                XMLOut.Flush();
                // Pulling before writing is necessary so that signature is contained!!!
                // Sign the file with the application's private key
                RSACryptoServiceProvider SigningKey = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = "XML_DSIG_RSA_KEY" });
                // Load the XML text into an XML data Document
                XmlDocument OutDoc = new XmlDocument() ; //Create doc for parsing
                Ms.Position = 0; // Seek to beginning of the memory stream
                StreamReader reader = new StreamReader( Ms ) ;
                // Whitespace must be preserved both here and in LoadChart. Otherwise the reloaded
                // document would not digest to the signed value.
                OutDoc.PreserveWhitespace = true;
                OutDoc.Load( reader ) ;            
                // Close the streams
                XMLOut.Close();
                // XMLOut.Close has already closed Ms, and this happens only after OutDoc has
                // finished loading from it.
                Ms.Close();
                Ms.Dispose();
                //Sign the file
                if ( sign_password != "" )
                {
                    // The key comes from the named key container that LoadChart also uses. If the
                    // container does not exist, the provider creates a new key pair in it, so a
                    // file verifies only where that container holds the same key. Only an empty
                    // sign_password skips signing.
                    SignXml( OutDoc, SigningKey, sign_password ) ;
                    chart.IsFileSigned = true;
                }
                else
                {
                    chart.IsFileSigned = false;
                }
                // Unsigned files are also flagged as valid, which matches how LoadChart treats a
                // file with no signature.
                chart.IsSignatureValid = true;
                // Saving to the outermost stream sends the data through compression, then
                // encryption, then the file.
                OutDoc.Save( cs );
				cs.Close(); // Flush and close the whole stream stack so write errors are reported
				chart.Filename = filename;
			}
			catch ( Exception )
			{
				throw;
			}
			finally
			{
				// Streams are closed from outermost to innermost so that GZipStream and
				// CryptoStream can flush their final blocks into streams that are still open.
				// Close errors are ignored because on success these streams were already closed
				// through cs.
				for ( int i = stream_list.Count - 1; i >= 0; i-- )
				{
					try
					{
						stream_list[i].Close(); 
					}
					catch 
					{
					}
                }
			}
		}

		public static void write( ChartData chart, string filename, string sign_username, string sign_password )
		{
			write( chart, filename, sign_username, sign_password, no_password );
		}

		public static void write( ChartData chart, string filename )
		{
			// An empty sign_password produces an unsigned file.
			write( chart, filename, "", "", no_password );
		}

		/// <summary>
		/// Reads a chart from TXV format
		/// </summary>
		/// <param name="chart">Chart object to populate from file</param>
		/// <param name="filename">File to read from</param>
		/// <returns>List of status messages (empty if none)</returns>
		public static List<string> LoadChart( ChartData chart, string filename, string sign_username, string sign_password, string encrypt_password )
		{
            List<string> status = new List<string>();
            System.IO.Stream cs ;
            List<System.IO.Stream> stream_list = new List<System.IO.Stream>();
			try
			{
				filename = Path.GetFullPath( filename );

				System.IO.FileStream fs = new FileStream( filename, FileMode.Open, FileAccess.Read );
				// Check header of file to see that it's a TView file
				if ( !( fs.ReadByte() == Convert.ToByte( 'T' ) ) ) throw new Exception( "Not a valid TXV file" );
				if ( !( fs.ReadByte() == Convert.ToByte( 'X' ) ) ) throw new Exception( "Not a valid TXV file" );
				if ( !( fs.ReadByte() == Convert.ToByte( 'V' ) ) ) throw new Exception( "Not a valid TXV file" );

				bool encrypted, compressed;
                GetFeatures( (Byte)fs.ReadByte(), out encrypted, out compressed );
                // Now add the encryption and compression requirements.  Note, this is NOT part of the XML stream!!!
                // These steps must be handled before the stream can be XML'ified.
                cs = fs; //Load the current stream
				stream_list.Add( cs ); // Push file stream 
				if ( encrypted )
				{
                    // Derive a key from the password
                    byte[] iv = System.Text.Encoding.ASCII.GetBytes( InitialVector ) ;
                    // This must match GetPasswordHashBytes and write exactly, or decryption
                    // produces garbage or a padding error.
                    byte[] salt_bytes = System.Text.Encoding.ASCII.GetBytes( Salt );
                    PasswordDeriveBytes Key = new PasswordDeriveBytes( encrypt_password, salt_bytes, HashAlgorithm, PasswordIterations );
                    byte[] KeyBits = Key.GetBytes( KeySize / 8 );
                    // Create the decryption algorithm
                    RijndaelManaged RMCrypto = new RijndaelManaged() ;
					RMCrypto.Mode = CipherMode.CBC;
                    ICryptoTransform transform = RMCrypto.CreateDecryptor( KeyBits, iv );
					cs = new CryptoStream( cs, transform, CryptoStreamMode.Read ) ;  
					
					stream_list.Add( cs ); // Push encryption transform onto list

					chart.IsFileEncrypted = true; // Convey this to application
				}
				else chart.IsFileEncrypted = false; // Convey this to application
                if (compressed)
                {
                    // Decompression wraps decryption, which is the reverse of the order used in
                    // write.
                    cs = new GZipStream(cs, CompressionMode.Decompress);
					stream_list.Add( cs ); //Push file transform onto list
                }

                // Read in the stream and assign it into Xml Doc for verification and reference
                // Key used to verify the file's signature
                RSACryptoServiceProvider SigningKey = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = "XML_DSIG_RSA_KEY" });
                // Load the XML text into an XML data Document
                XmlDocument InDoc = new XmlDocument() ; //Create doc for parsing
                InDoc.PreserveWhitespace = true;
                // With no resolver, loading the document fetches no external resources.
                InDoc.XmlResolver = null;

                // Load the doc from the read stream
                InDoc.Load(cs); // Goes all the way down to bottom of stack!!!
                                
                Debug.status("Verifying signature...");
                try
                {
                    // IsFileSigned is set only when VerifyXml returns. When it throws
                    // FileNotSignedException, this assignment is skipped.
                    chart.IsSignatureValid = VerifyXml(InDoc, SigningKey, sign_password);
                    chart.IsFileSigned = true;
                    if ( !chart.IsSignatureValid ) 
                    {
                        chart.IsSignatureValid = false;
                        Debug.status("Signature mismatch.  Data integrity not verified!");
                        status.Add( "Signature mismatch.  Data integrity not verified!" );
                        status.Add( "To verify signature, change user information to match this file." ); 
                    }
                    else
                    {
                        Debug.status("Signature match.  Data integrity verified!");
                        chart.IsSignatureValid = true;
                    }
                }
                catch (FileNotSignedException e)
                {
                    // No signature
                    Debug.status("Signature not verified.  File not signed.");
                    Debug.log(e.Message);
                    chart.IsFileSigned = false;
                    // An unsigned file is reported as valid, so callers must check IsFileSigned to
                    // tell the two cases apart.
                    chart.IsSignatureValid = true;
                }
                
                MemoryStream Ms = new MemoryStream(65536); // Read the XML data into memory
                // The document is saved after VerifyXml has removed the password element and is
                // then re-read, because chart.Read consumes an XmlReader rather than a document.
                InDoc.Save(Ms);
                Ms.Position = 0 ; // Seek to beginning
                XmlTextReader XMLIn = new XmlTextReader(Ms) ;
                XMLIn.XmlResolver = null;
                bool finished = false;
                // Only an element named Root is handed to chart.Read. The loop stops at the first
                // EndElement it reaches after that.
                while ( !finished && XMLIn.Read() )
                {
                    switch (XMLIn.NodeType)
                    {
                        case XmlNodeType.Element:
                            if ( XMLIn.Name == "Root" )
                            {
                                switch ( chart.Read( XMLIn ) )
                                {
                                    case ChartData.ReadReturnCode.FAILURE:
                                    {
                                        status.Add( "Failed to read chart!" );
                                        break;
                                    }
                                    case ChartData.ReadReturnCode.SUCCESS_WITH_WARNING:
                                    {
                                        status.Add( "File read succeeded, but compatibility errors may have occurred." );
                                        break;
                                    }
                                    default: break;
                                }
                            }
                            break;
                        case XmlNodeType.EndElement:
                            finished = true;
                            break;
                    }
                }

                XMLIn.Close();

                // A version below 1, including 0 for "version not stated", is flagged as unknown.
                // A version above this build's value means a newer writer produced the file.
                if ( chart.FileVersion < 1 )
                {
                    status.Add("This file's version not known.  Data may be corrupt!");
                }
                // If the local version is lower than the file version, there will modification
                else if ( chart.FileVersion > version )
                {
                    status.Add("This file was written by a newer version of TView.");
                    status.Add("Read succeeded, but compatibility problems may have occurred.");
                    status.Add("Please contact vendor to get latest version of TView");
                }

                Ms.Close();
                Ms.Dispose();

                // Store the file name
                chart.Filename = filename;
			}
			catch ( Exception error )
			{
                status.Add( error.Message );
			    throw;
			}
			finally
			{
				// clean up memory streams
				for ( int i = 0; i < stream_list.Count; i++ )
				{
					try
					{
                        stream_list[i].Close(); 
					}
					catch
					{
					}
				}
                // This runs even when the load throws, so the chart is marked unmodified in every
                // case.
                chart.Modified = false;
			}

            return status;
		}

		public static List<string> read( ChartData chart, string filename, string sign_username, string sign_password )
		{
			// This decrypts with no_password, so it reads only files written through the overloads
			// that use it.
			return LoadChart( chart, filename, sign_username, sign_password, no_password );
		}
	}
}
