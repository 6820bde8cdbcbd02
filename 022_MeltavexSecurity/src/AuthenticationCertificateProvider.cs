/*
 * Maintains the rows in shared.authentication_certificates that map X509 certificates to user IDs,
 * and reads those rows back. Adding or removing one certificate matches rows by serial number and
 * issuer, while pruning against a full list matches by serial number, thumbprint and issuer. Each
 * write method opens its own PostgreSQL connection from the default connection string and runs
 * text commands on it. Reads go through a read-only data context instead. No state is kept between
 * calls, so the methods can be called in any order.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Npgsql;
using Meltavex.Data;
using Meltavex.Security.Data.Internal;
using Meltavex.Security.DTOs;

namespace Meltavex.Security;
public class AuthenticationCertificateProvider {
	/// <summary>
	/// Looks up an existing mapping by serial number and issuer. If the mapping already belongs to
	/// userID it returns without writing, and if it belongs to another user it throws. Otherwise it
	/// inserts a new row holding the subject, RSA public key, thumbprint, issuer and validity
	/// dates.
	/// </summary>
	public static void AddCertificate(X509Certificate2 certificate, int userID)
	{
		using NpgsqlConnection connection = new NpgsqlConnection(DbHelper.DefaultConnectionStringSource.GetConnectionString(false));
		connection.Open();

		// validate that the certificate isnt already linked to a different userID
		using (NpgsqlCommand command = connection.CreateCommand()) {
			string sql = "SELECT user_id FROM shared.authentication_certificates WHERE serial_no = @serialNo AND issuer = @issuer";
			command.CommandText = sql;
			command.CommandType = System.Data.CommandType.Text;
			command.Parameters.AddWithValue("serialNo", certificate.SerialNumber);
			command.Parameters.AddWithValue("issuer", certificate.Issuer);
			// execute that to get the userid or null if it doesnt exist
			object? ret = command.ExecuteScalar();
			// Both checks are needed because ExecuteScalar yields null when no row matches and
			// DBNull.Value when the matched row's user_id is null; either case counts as no
			// mapping.
			if(ret != null && ret!=DBNull.Value) {
				int currentUserID = (int)ret;
				// if its the same thats ok since it means some other software set it
				if(currentUserID == userID) {
					return;
				}

				// The two user IDs go in the exception's Data dictionary so callers can log them
				// without parsing the message.
				var ex = new Exception("Unable to add authentication information to user because the specified certificate is already mapped to another user.");
				ex.Data.Add("Current UserID", currentUserID.ToString());
				ex.Data.Add("Requested UserID", userID.ToString());
				throw ex;
			}
		}

		using NpgsqlCommand databaseCommand = connection.CreateCommand();
		var publicKey = certificate.GetRSAPublicKey();
		// Passing false to ToXmlString exports only the public key parameters, so no private key
		// material is stored.
		string publicKeyXml = publicKey.ToXmlString(false);
		string sqlCommand = "INSERT INTO shared.authentication_certificates (user_id, subject, serial_no, public_key, thumbprint, issuer, not_before_utc, not_after_utc)" +
			$" VALUES ({userID}, @subject, @serialNo, @publicKey, @thumbprint, @issuer, '{certificate.NotBefore}', '{certificate.NotAfter}');";
		databaseCommand.CommandText = sqlCommand;
		databaseCommand.CommandType = System.Data.CommandType.Text;
		databaseCommand.Parameters.AddWithValue("subject", certificate.Subject);
		databaseCommand.Parameters.AddWithValue("serialNo", certificate.SerialNumber);
		databaseCommand.Parameters.AddWithValue("publicKey", publicKeyXml);
		databaseCommand.Parameters.AddWithValue("thumbprint", certificate.Thumbprint);
		databaseCommand.Parameters.AddWithValue("issuer", certificate.Issuer);
		databaseCommand.ExecuteNonQuery();
	}

	/// <summary>
	/// Deletes every row with this serial number and issuer, whichever user it is mapped to.
	/// Nothing fails if no row matches.
	/// </summary>
	public static void RemoveCertificate(X509Certificate2 certificate)
	{
		using NpgsqlConnection connection = new NpgsqlConnection(DbHelper.DefaultConnectionStringSource.GetConnectionString(false));
		connection.Open();

		using NpgsqlCommand command = connection.CreateCommand();
		string sql = "DELETE FROM shared.authentication_certificates WHERE serial_no = @serialNo AND issuer = @issuer";
		command.CommandText = sql;
		command.CommandType = System.Data.CommandType.Text;
		command.Parameters.AddWithValue("serialNo", certificate.SerialNumber);
		command.Parameters.AddWithValue("issuer", certificate.Issuer);
		command.ExecuteNonQuery();
	}

	/// <summary>
	/// Trims the table to the given set by deleting every row whose serial number, thumbprint and
	/// issuer do not together match some certificate in the array.
	/// </summary>
	public static void RemoveMissingCertificates(X509Certificate2[] certificates)
	{
		using NpgsqlConnection connection = new NpgsqlConnection(DbHelper.DefaultConnectionStringSource.GetConnectionString(false));
		connection.Open();

		// remove those that are no longer in the source
		string certificatesListing = string.Join(", ", certificates.Select((cert, index) => $"(@serialNo{index}, @thumbprint{index}, @issuer{index})"));
		using NpgsqlCommand command = connection.CreateCommand();
		// An empty array would produce "not in ()", so that case instead deletes every row in the
		// table.
		string sql = certificates.Length == 0
			? "DELETE FROM shared.authentication_certificates"
			: $"DELETE FROM shared.authentication_certificates WHERE (serial_no, thumbprint, issuer) not in ({certificatesListing})";
		command.CommandText = sql;
		command.CommandType = System.Data.CommandType.Text;
		for (int index = 0; index < certificates.Length; index++) {
			command.Parameters.AddWithValue($"serialNo{index}", certificates[index].SerialNumber);
			command.Parameters.AddWithValue($"thumbprint{index}", certificates[index].Thumbprint);
			command.Parameters.AddWithValue($"issuer{index}", certificates[index].Issuer);
		}
		command.ExecuteNonQuery();
	}

	/// <summary>
	/// Projects every stored row into DTOs and materializes them with ToArray before the context is
	/// disposed. The result is an empty array when the table has no rows.
	/// </summary>
	public static AuthenticationCertificateInfo[] GetAuthenticationCertificates()
	{
		using var context = new InternalSecurityReadOnlyContext();
		var results = context.AuthenticationCertificates.Select(ac => new AuthenticationCertificateInfo() {
			CertificateID = ac.CertificateID,
			UserID = ac.UserID,
			Subject = ac.Subject,
			SerialNo = ac.SerialNo,
			PublicKey = ac.PublicKey,
			Thumbprint = ac.Thumbprint,
			Issuer = ac.Issuer,
			NotBeforeUtc = ac.NotBeforeUtc,
			NotAfterUtc = ac.NotAfterUtc
		}).ToArray();

		return results;
	}
}
