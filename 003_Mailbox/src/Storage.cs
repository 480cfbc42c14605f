/*
 * Reads and writes a mailbox stored as a fixed-size header followed by a serialized payload, and
 * leaves where the bytes live to subclasses through GetBytes, SaveTo and Reset. Extract checks the
 * stored bytes with CanRead, then parses the header and hands the payload to the reader for the
 * format the header names. Save serializes in the requested format and builds a header whose
 * signature covers the SecureNo text plus the payload. It writes only when the result differs from
 * what is stored. Both paths validate through DataCheck, which throws when the stored SecureNo is
 * higher than this class's.
 */
using System;
using System.Linq;
using utilities;

namespace Mailbox
{
	public abstract class Storage
	{
		/// <summary>
		/// Written into every header Save builds, and used by DataCheck as the highest SecureNo it
		/// accepts.
		/// </summary>
		public const int SecureNo = 1;


		/// <summary>
		/// Reset the mailbox file
		/// </summary>
		/// <param name="forceReset">Flag indicating whether to skip reseting check</param>
		public abstract Results Reset(bool forceReset = false);

		/// <summary>
		/// Return the bytes(from host) of the mailbox data(header + payload)
		/// </summary>
		protected abstract byte[] GetBytes();

		/// <summary>
		/// Save the bytes to host
		/// </summary>
		/// <param name="bytes">mailbox data in bytes</param>
		protected abstract Results SaveTo(byte[] bytes);

		/// <summary>
		/// Extract Mailbox
		/// </summary>
		/// <param name="format">format of mailbox</param>
		/// <returns>mailbox data(null for failure)</returns>
		public IMailBox Extract(out MailboxType format)
		{
			Utils.Log.Info("Enter Storage.Extract().");

			format = MailboxType.Unknown;
			IMailBox mb = null;

			byte[] bytes = GetBytes();

			Utils.Log.Info("Storage.Extract() GetBytes(). bytes len:" + (bytes == null? "null": bytes.Length.ToString()));
			// Shorter data cannot hold a header; Extract then logs and returns null with format
			// left as Unknown.
			if (bytes != null && bytes.Count() >= Constants.MaxStringLengthMailboxHeader)
			{
                // The default CanRead runs DataCheck, which also makes sure the header's payload
                // length fits in bytes before the copy below; an InvalidSecureNoException from it
                // is not caught here.
                if (!CanRead(bytes))
				{
					Utils.Log.Error("Storage.Extract() Can not Read");
					return null;
				}
                MailboxHeader mbHeader = new MailboxHeader();
				byte[] headerP = new byte[Constants.MaxStringLengthMailboxHeader];
				Array.Copy(bytes, headerP, Constants.MaxStringLengthMailboxHeader);

                // The result is not checked here because the default CanRead already parsed this
                // same header.
                mbHeader.InitFromHeader(headerP);

                byte[] dataPayload = new byte[mbHeader.PayloadLength];

                Buffer.BlockCopy(bytes, Constants.MaxStringLengthMailboxHeader, dataPayload, 0, mbHeader.PayloadLength);
				format = mbHeader.MailboxType;
                // The format stored in the header, not a caller's choice, selects the reader.
                mb = MailboxProvider.CreatePersistableMailbox(format).InitFromByteArray(dataPayload);
			}
			else
			{
				Utils.Log.Error(bytes == null ? "The Bytes return null when Extract the data" : "The Extracted bytes length("+
					bytes.Count() +") is less than the max len of MailBox Header:"+Constants.MaxStringLengthMailboxHeader); 
			}

			return mb;
		}

		/// <summary>
		/// Save the changes of mailbox
		/// </summary>
		/// <param name="mailbox">mailbox data</param>
		/// <param name="type">format of mailbox</param>
		public Results Save(IMailBox mailbox, MailboxType type = MailboxType.ProtoBuffer, bool excludePrivateFields = false)
		{
			Utils.Log.Info("Enter Storage.Save().");

			Results saveResult = Results.Unknown;
			byte[] bytes = GetBytes();

			Utils.Log.Info("Storage.Save() GetBytes(). bytes len:" + (bytes == null ? "null" : bytes.Length.ToString()));
			if (bytes != null && bytes.Count() >= Constants.MaxStringLengthMailboxHeader)
			{
                // A failed check is only logged, and Save still serializes and writes; a stored
                // SecureNo above the constant throws from here and ends Save.
                if (!CanWrite(bytes))
                {
                    Utils.Log.Error("Mailbox data corrupt.");
                }
				else
				{
					Utils.Log.Info("Storage.Save() CanWrite");
				}
			}

			IPersistableMailbox persistableMailbox = MailboxProvider.CreatePersistableMailbox(type);
			// Set before AsByteArray so the serializer can apply it to the output.
			persistableMailbox.ExcludePrivateFieldsFromSave(excludePrivateFields);

			byte[] mbRawBytes = persistableMailbox.AsByteArray(mailbox);
			Utils.Log.Info("Storage.Save() persistableMailbox.AsByteArray. mbRawBytes len:" + (mbRawBytes == null? "null": mbRawBytes.Length.ToString()));

			// When the serializer returns null nothing is written, and Save returns
			// Results.Unknown.
			if (mbRawBytes != null)
			{
				Utils.Log.Info(" Storage.Save(). mbRawBytes len:" + mbRawBytes.Length);
				// construct the mailbox header
				MailboxHeader mailBoxHeader = new MailboxHeader();
				mailBoxHeader.MailboxType = type;
				mailBoxHeader.VersionInfo = persistableMailbox.GetMailboxVersion();
                mailBoxHeader.SecureNo = SecureNo;

                // compute secure signature
                byte[] secureNoData = System.Text.Encoding.Default.GetBytes(mailBoxHeader.SecureNo.ToString());
                // The signature input is the SecureNo's decimal text followed by the payload, and
                // DataCheck rebuilds exactly this layout, so the two must change together. "1"
                // encodes to one byte, so a 200-byte payload gives 201 bytes.
                byte[] rawData = new byte[secureNoData.Length + mbRawBytes.Length];
                secureNoData.CopyTo(rawData, 0);
                Array.Copy(mbRawBytes, 0, rawData, secureNoData.Length, mbRawBytes.Length);
                mailBoxHeader.Signature = MailboxSecurity.GenerateSignature(rawData);

				// Tells Extract and DataCheck how many bytes after the header belong to the
				// payload.
				mailBoxHeader.PayloadLength = mbRawBytes.Count();

				// convert MailBox Header to byte array
				byte[] headerP = mailBoxHeader.AsByteArray();
                byte[] mb = new byte[headerP.Count() + mailBoxHeader.PayloadLength];
                headerP.CopyTo(mb, 0);
                Array.Copy(mbRawBytes, 0, mb, headerP.Count(), mailBoxHeader.PayloadLength);

                // When the new bytes are identical to the stored bytes, SaveTo is skipped and Save
                // still reports Success.
                if (!Utils.IsByteArrayEqual(mb, bytes))
                {
                    // save the new bytes to persistent
                    saveResult = SaveTo(mb); 
                }

                else
                {
                    Utils.Log.Info(" Storage.Save(). Since it's same, no need update.");
                    saveResult = Results.Success;
                }
			}
			else
			{
				Utils.Log.Error("Save failed since mbRawBytes is null.");
			}


			Utils.Log.Info("Leave Storage.Save(). result=" + saveResult);
			return saveResult;
		}

		/// <summary>
		/// Define if the mailbox data is readable
		/// </summary>
		protected virtual bool CanRead(byte[] bytes)
		{
			return DataCheck(bytes);
		}

		/// <summary>
		/// Define if the mailbox data is writable
		/// </summary>
		protected virtual bool CanWrite(byte[] bytes)
		{
			return DataCheck(bytes);
		}

        private bool DataCheck(byte[] bytes)
		{
			Utils.Log.Info("Storage.DataCheck() bytes len:" + (bytes == null? "null": bytes.Length.ToString()));

			if (bytes == null)
			{
				Utils.Log.Error("Storage.DataCheck() bytes is null.");
				return false;
			}

			// Extract the Mailbox-header firstly
            MailboxHeader mailBoxHeader = new MailboxHeader();
            byte[] headerP = new byte[Constants.MaxStringLengthMailboxHeader];
			Array.Copy(bytes,headerP, Constants.MaxStringLengthMailboxHeader);

            if (!mailBoxHeader.InitFromHeader(headerP))
            {
                Utils.Log.Fatal("Failed to initialize the mailbox header.");
                return false;
            }

            // verify secure no
            if (SecureNo < mailBoxHeader.SecureNo)
            {
				Utils.Log.Error("Storage.DataCheck() SecureNo:" + SecureNo + " < mailBoxHeader.SecureNo:" + mailBoxHeader.SecureNo);
                throw new InvalidSecureNoException("Secure No is not valid");
            }

            // verify signature
            if ((bytes.Length - Constants.MaxStringLengthMailboxHeader) < mailBoxHeader.PayloadLength)
            {
				Utils.Log.Error("The bytes data length is less than the expected PayloadLength");
                return false;
            }

            // Uses the stored SecureNo, not the class constant, to rebuild the input that Save
            // signed.
            byte[] secureNoData = System.Text.Encoding.Default.GetBytes(mailBoxHeader.SecureNo.ToString());
            byte[] rawData = new byte[secureNoData.Length+mailBoxHeader.PayloadLength];
            byte[] rawDataP = new byte[mailBoxHeader.PayloadLength];
            Buffer.BlockCopy(bytes, Constants.MaxStringLengthMailboxHeader, rawDataP, 0, mailBoxHeader.PayloadLength);
            Buffer.BlockCopy(secureNoData, 0, rawData, 0, secureNoData.Length);
            Buffer.BlockCopy(rawDataP, 0, rawData, secureNoData.Length, rawDataP.Length);

            if (!MailboxSecurity.IsValidSignature(rawData, mailBoxHeader.Signature))
            {
                Utils.Log.Fatal("The mailbox signature is invalid!");
                return false;
            }

			Utils.Log.Info("Storage.DataCheck() passed");
			return true;
		}

	}
}
