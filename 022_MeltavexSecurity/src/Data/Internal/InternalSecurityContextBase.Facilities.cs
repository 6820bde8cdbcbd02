/*
 * Calls PostgreSQL stored procedures in the shared schema: one that takes a full set of facility
 * fields, one that takes a facility id to set a default, two that take a facility id with an
 * alias, and one that answers a yes-or-no question about a facility id. Each method that takes a
 * token borrows the Npgsql connection behind the EF Core context and opens it only if it is
 * closed. It then builds a stored-procedure command in which every nullable argument becomes
 * either a typed value or SQL NULL, adds a return-value parameter, prepares and runs the command,
 * and reads the scalar result back. A connection opened by the method is closed in a finally
 * block, and one that was already open is left open. Each overload without a token forwards to its
 * token-taking twin under a timer-driven token taken from GetCommandTimeout.
 */
using Microsoft.EntityFrameworkCore;

namespace Meltavex.Security.Data.Internal;

public partial class InternalSecurityContextBase : InternalSecurityContextBase<Npgsql.NpgsqlConnection>
{
    /// <summary>
    /// Sends all eighteen facility fields to shared.facilities_insert_or_update and returns the
    /// integer the procedure hands back through the return-value parameter, or 0 when that value is
    /// NULL. Every argument is optional: a null reference is passed as SQL NULL rather than
    /// dropped, so the procedure always receives the full argument list. The token is passed to
    /// command execution only, not to opening the connection.
    /// </summary>
    public async System.Threading.Tasks.Task<int> FacilitiesInsertOrUpdateAsync(
        int? prmFacilityId,
        string? prmName,
        string? prmDescription,
        int? prmDefaultSiteId,
        string? prmContactName,
        string? prmAddress1,
        string? prmAddress2,
        string? prmCity,
        string? prmState,
        string? prmZip,
        string? prmPhone,
        string? prmFax,
        string? prmEmail,
        string? prmWebAddress,
        byte[]? prmLargeImage,
        string? prmLargeImageFormat,
        byte[]? prmSmallImage,
        string? prmSmallImageFormat,
        System.Threading.CancellationToken cancellationToken)
    {
        // Stays 0 unless the procedure returns a non-NULL value, so callers cannot tell a NULL
        // result from a genuine 0.
        var result = default(int);
        var db = Database;
        // GetDbConnection returns the connection object the EF Core context already holds, so this
        // command runs on it instead of on a newly created connection.
        var fconnection = db.GetDbConnection();

        // Only an Npgsql connection is accepted because the parameters below set NpgsqlDbType,
        // which exists only on Npgsql parameter objects. Any other provider stops here with
        // NotSupportedException before anything is opened.
        if (fconnection is not Npgsql.NpgsqlConnection connection)
        {
            throw new System.NotSupportedException("Unsupported database connection type.");
        }

        // Records whether this call opened the connection, so that the finally block closes only
        // what this call opened.
        var needClose = false;

        // A connection that the caller or EF Core has already opened is reused as it is and stays
        // open after the method returns.
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
            // Set only after OpenAsync succeeds. If opening throws, the exception leaves before
            // the try block and nothing is closed.
            needClose = true;
        }

        try
        {
            // The command is disposed when this block ends, which is before the finally block may
            // close the connection.
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                // The procedure name includes its schema, and Npgsql builds the call from the
                // parameter collection, so each parameter added below becomes one argument.
                cmd.CommandText = "shared.facilities_insert_or_update";

                var p = cmd.CreateParameter();
                p.ParameterName = "prm_facility_id";
                p.Direction = System.Data.ParameterDirection.Input;
                // Integer arguments set only DbType Int32, which Npgsql sends as the PostgreSQL
                // integer type.
                p.DbType = System.Data.DbType.Int32;

                // A non-null int? is boxed into Value as its plain int. A null is replaced by
                // DBNull.Value, the ADO.NET marker for SQL NULL, and the same two branches repeat
                // for every input below.
                if (prmFacilityId != null)
                {
                    p.Value = prmFacilityId;
                }
                else
                {
                    p.Size = -1;
                    p.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(p);

                var r = cmd.CreateParameter();
                r.ParameterName = "prm_name";
                r.Direction = System.Data.ParameterDirection.Input;
                r.DbType = System.Data.DbType.String;
                // Setting NpgsqlDbType after DbType overrides it, so the name is sent typed as
                // citext, the case-insensitive text type from PostgreSQL's citext extension,
                // rather than as plain text.
                r.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                // Only a null reference becomes SQL NULL. An empty string is sent as an empty
                // citext value, and this holds for every text argument here.
                if (prmName != null)
                {
                    r.Value = prmName;
                }
                else
                {
                    r.Size = -1;
                    r.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(r);

                var s = cmd.CreateParameter();
                s.ParameterName = "prm_description";
                s.Direction = System.Data.ParameterDirection.Input;
                s.DbType = System.Data.DbType.String;
                // The description and every other text field below follow the same citext pattern
                // as the name.
                s.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmDescription != null)
                {
                    s.Value = prmDescription;
                }
                else
                {
                    s.Size = -1;
                    s.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(s);

                var u = cmd.CreateParameter();
                u.ParameterName = "prm_default_site_id";
                u.Direction = System.Data.ParameterDirection.Input;
                // The default site id is the second integer argument and is handled like the
                // facility id: Int32 when set, SQL NULL when not.
                u.DbType = System.Data.DbType.Int32;

                if (prmDefaultSiteId != null)
                {
                    u.Value = prmDefaultSiteId;
                }
                else
                {
                    u.Size = -1;
                    u.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(u);

                var x = cmd.CreateParameter();
                x.ParameterName = "prm_contact_name";
                x.Direction = System.Data.ParameterDirection.Input;
                x.DbType = System.Data.DbType.String;
                // The contact name is sent as citext, so the database compares it without regard
                // to case whenever it uses citext equality on this value.
                x.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmContactName != null)
                {
                    x.Value = prmContactName;
                }
                else
                {
                    x.Size = -1;
                    x.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(x);

                var aa = cmd.CreateParameter();
                aa.ParameterName = "prm_address_1";
                aa.Direction = System.Data.ParameterDirection.Input;
                aa.DbType = System.Data.DbType.String;
                // The two address lines are separate arguments, so either one can be NULL while
                // the other carries text.
                aa.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmAddress1 != null)
                {
                    aa.Value = prmAddress1;
                }
                else
                {
                    aa.Size = -1;
                    aa.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(aa);

                var ab = cmd.CreateParameter();
                ab.ParameterName = "prm_address_2";
                ab.Direction = System.Data.ParameterDirection.Input;
                ab.DbType = System.Data.DbType.String;
                ab.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmAddress2 != null)
                {
                    ab.Value = prmAddress2;
                }
                else
                {
                    ab.Size = -1;
                    ab.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(ab);

                var ay = cmd.CreateParameter();
                ay.ParameterName = "prm_city";
                ay.Direction = System.Data.ParameterDirection.Input;
                ay.DbType = System.Data.DbType.String;
                // City, state and zip are independent citext arguments, and no format or length is
                // checked before they are sent.
                ay.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmCity != null)
                {
                    ay.Value = prmCity;
                }
                else
                {
                    ay.Size = -1;
                    ay.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(ay);

                var bc = cmd.CreateParameter();
                bc.ParameterName = "prm_state";
                bc.Direction = System.Data.ParameterDirection.Input;
                bc.DbType = System.Data.DbType.String;
                bc.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmState != null)
                {
                    bc.Value = prmState;
                }
                else
                {
                    bc.Size = -1;
                    bc.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(bc);

                var bo = cmd.CreateParameter();
                bo.ParameterName = "prm_zip";
                bo.Direction = System.Data.ParameterDirection.Input;
                bo.DbType = System.Data.DbType.String;
                bo.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmZip != null)
                {
                    bo.Value = prmZip;
                }
                else
                {
                    bo.Size = -1;
                    bo.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(bo);

                var bq = cmd.CreateParameter();
                bq.ParameterName = "prm_phone";
                bq.Direction = System.Data.ParameterDirection.Input;
                bq.DbType = System.Data.DbType.String;
                // Phone and fax go out as text, not as numbers, so any punctuation or leading
                // zeros reach the procedure unchanged.
                bq.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmPhone != null)
                {
                    bq.Value = prmPhone;
                }
                else
                {
                    bq.Size = -1;
                    bq.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(bq);

                var as_ = cmd.CreateParameter();
                as_.ParameterName = "prm_fax";
                as_.Direction = System.Data.ParameterDirection.Input;
                as_.DbType = System.Data.DbType.String;
                as_.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmFax != null)
                {
                    as_.Value = prmFax;
                }
                else
                {
                    as_.Size = -1;
                    as_.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(as_);

                var at = cmd.CreateParameter();
                at.ParameterName = "prm_email";
                at.Direction = System.Data.ParameterDirection.Input;
                at.DbType = System.Data.DbType.String;
                // The email and web address are passed through as given, and nothing here
                // validates them.
                at.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmEmail != null)
                {
                    at.Value = prmEmail;
                }
                else
                {
                    at.Size = -1;
                    at.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(at);

                var au = cmd.CreateParameter();
                au.ParameterName = "prm_web_address";
                au.Direction = System.Data.ParameterDirection.Input;
                au.DbType = System.Data.DbType.String;
                au.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmWebAddress != null)
                {
                    au.Value = prmWebAddress;
                }
                else
                {
                    au.Size = -1;
                    au.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(au);

                var av = cmd.CreateParameter();
                av.ParameterName = "prm_large_image";
                av.Direction = System.Data.ParameterDirection.Input;
                // Image bytes set only NpgsqlDbType Bytea, with no DbType, so the array is sent as
                // PostgreSQL bytea. A zero-length array arrives as empty bytea, not as NULL.
                av.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Bytea;

                if (prmLargeImage != null)
                {
                    av.Value = prmLargeImage;
                }
                else
                {
                    av.Size = -1;
                    av.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(av);

                var aw = cmd.CreateParameter();
                aw.ParameterName = "prm_large_image_format";
                aw.Direction = System.Data.ParameterDirection.Input;
                aw.DbType = System.Data.DbType.String;
                // The format is its own argument and does not depend on the image: either one may
                // be null while the other is set.
                aw.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmLargeImageFormat != null)
                {
                    aw.Value = prmLargeImageFormat;
                }
                else
                {
                    aw.Size = -1;
                    aw.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(aw);

                var ax = cmd.CreateParameter();
                ax.ParameterName = "prm_small_image";
                ax.Direction = System.Data.ParameterDirection.Input;
                // The small image is handled like the large one: bytea for the bytes, with a
                // separate citext argument for its format.
                ax.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Bytea;

                if (prmSmallImage != null)
                {
                    ax.Value = prmSmallImage;
                }
                else
                {
                    ax.Size = -1;
                    ax.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(ax);

                var az = cmd.CreateParameter();
                az.ParameterName = "prm_small_image_format";
                az.Direction = System.Data.ParameterDirection.Input;
                az.DbType = System.Data.DbType.String;
                az.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmSmallImageFormat != null)
                {
                    az.Value = prmSmallImageFormat;
                }
                else
                {
                    az.Size = -1;
                    az.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(az);

                var returnValueParameter = cmd.CreateParameter();
                // Added after all the inputs. Its direction is whatever
                // ReturnValueParameterDirection holds, and after execution its Value carries the
                // procedure's scalar result.
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = System.Data.DbType.Int32;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);

                // Prepare runs only after every parameter has been added, because preparation uses
                // the parameter types. ExecuteNonQueryAsync then runs the call and observes the
                // token, so a cancelled token ends the wait with an exception and no value is
                // read.
                cmd.Prepare();
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                // A NULL result leaves result at 0. Any other value is unboxed straight to int,
                // which throws InvalidCastException if the provider hands back another boxed type,
                // such as a long.
                if (returnValueParameter.Value is not System.DBNull)
                {
                    result = (int)returnValueParameter.Value!;
                }
            }
        }
        finally
        {
            // Runs on success, on failure and on cancellation alike, closing only a connection
            // this call opened, so a connection owned by the caller is never closed here.
            if (needClose)
            {
                connection.Close();
            }
        }

        return result;
    }

    /// <summary>
    /// Runs the token-taking overload under a CancellationTokenSource that cancels itself once the
    /// timeout from GetCommandTimeout has passed. The call is awaited inside this method, so the
    /// source, which is disposed when the using declaration goes out of scope, lives until the
    /// command finishes.
    /// </summary>
    public async System.Threading.Tasks.Task<int> FacilitiesSetDefaultAsync(
        int? prmFacilityId)
    {
        using var cancellationTokenSource = new System.Threading.CancellationTokenSource(GetCommandTimeout());
        return await FacilitiesSetDefaultAsync(
            prmFacilityId,
            cancellationTokenSource.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Calls shared.facility_set_default with one facility id and returns the procedure's integer
    /// result, or 0 when that result is NULL. The connection is handled as in the insert-or-update
    /// method: opened only if it was closed, and closed only if it was opened here.
    /// </summary>
    public async System.Threading.Tasks.Task<int> FacilitiesSetDefaultAsync(
        int? prmFacilityId,
        System.Threading.CancellationToken cancellationToken)
    {
        var result = default(int);
        var db = Database;
        var fconnection = db.GetDbConnection();

        // The same Npgsql-only guard as above runs before any connection state changes, so an
        // unsupported provider leaves the connection untouched.
        if (fconnection is not Npgsql.NpgsqlConnection connection)
        {
            throw new System.NotSupportedException("Unsupported database connection type.");
        }

        var needClose = false;

        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

        try
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "shared.facility_set_default";

                var p = cmd.CreateParameter();
                p.ParameterName = "prm_facility_id";
                p.Direction = System.Data.ParameterDirection.Input;
                p.DbType = System.Data.DbType.Int32;

                // With a null id the procedure receives SQL NULL. What happens then is decided in
                // the database, not in this method.
                if (prmFacilityId != null)
                {
                    p.Value = prmFacilityId;
                }
                else
                {
                    p.Size = -1;
                    p.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(p);

                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                // The result comes back as Int32, and it is read only after ExecuteNonQueryAsync
                // has completed.
                returnValueParameter.DbType = System.Data.DbType.Int32;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);

                cmd.Prepare();
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                if (returnValueParameter.Value is not System.DBNull)
                {
                    // The direct unbox requires a boxed int. A NULL answer skips this line and the
                    // method returns 0.
                    result = (int)returnValueParameter.Value!;
                }
            }
        }
        finally
        {
            if (needClose)
            {
                // Closing here undoes only this method's own OpenAsync, so a caller that opened
                // the connection beforehand can keep using it.
                connection.Close();
            }
        }

        return result;
    }

    /// <summary>
    /// Forwards the facility id and alias to the token-taking overload below with a token that
    /// cancels after GetCommandTimeout. Awaiting here keeps the token source alive until that call
    /// ends.
    /// </summary>
    public async System.Threading.Tasks.Task<int> FacilityAliasesDeleteAsync(
        int? prmFacilityId,
        string? prmAlias)
    {
        using var cancellationTokenSource = new System.Threading.CancellationTokenSource(GetCommandTimeout());
        return await FacilityAliasesDeleteAsync(
            prmFacilityId,
            prmAlias,
            cancellationTokenSource.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Calls shared.facility_aliases_delete with a facility id and an alias and returns the
    /// procedure's integer result, or 0 for NULL. The alias is sent as citext, so under citext
    /// equality in the database, North and north count as the same alias.
    /// </summary>
    public async System.Threading.Tasks.Task<int> FacilityAliasesDeleteAsync(
        int? prmFacilityId,
        string? prmAlias,
        System.Threading.CancellationToken cancellationToken)
    {
        var result = default(int);
        var db = Database;
        var fconnection = db.GetDbConnection();

        if (fconnection is not Npgsql.NpgsqlConnection connection)
        {
            throw new System.NotSupportedException("Unsupported database connection type.");
        }

        var needClose = false;

        // Opens the shared connection only when it is closed, and remembers doing so for the
        // finally block.
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

        try
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "shared.facility_aliases_delete";

                var p = cmd.CreateParameter();
                p.ParameterName = "prm_facility_id";
                p.Direction = System.Data.ParameterDirection.Input;
                p.DbType = System.Data.DbType.Int32;

                if (prmFacilityId != null)
                {
                    p.Value = prmFacilityId;
                }
                else
                {
                    p.Size = -1;
                    p.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(p);

                var r = cmd.CreateParameter();
                r.ParameterName = "prm_alias";
                r.Direction = System.Data.ParameterDirection.Input;
                r.DbType = System.Data.DbType.String;
                // The alias uses the same citext typing as the facility text fields. A null alias
                // is sent as SQL NULL, not as an empty string.
                r.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmAlias != null)
                {
                    r.Value = prmAlias;
                }
                else
                {
                    r.Size = -1;
                    r.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(r);

                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = System.Data.DbType.Int32;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);

                // Prepared after both inputs and the return parameter are in place, then executed
                // under the caller's token.
                cmd.Prepare();
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                if (returnValueParameter.Value is not System.DBNull)
                {
                    result = (int)returnValueParameter.Value!;
                }
            }
        }
        finally
        {
            if (needClose)
            {
                // Closed only when this call opened it. A connection already open before the call
                // stays open afterwards.
                connection.Close();
            }
        }

        return result;
    }

    /// <summary>
    /// Wraps the token-taking overload below in a timeout token from GetCommandTimeout, and the
    /// source is disposed only after the awaited call returns.
    /// </summary>
    public async System.Threading.Tasks.Task<int> FacilityAliasesInsertOrUpdateAsync(
        int? prmFacilityId,
        string? prmAlias)
    {
        using var cancellationTokenSource = new System.Threading.CancellationTokenSource(GetCommandTimeout());
        return await FacilityAliasesInsertOrUpdateAsync(
            prmFacilityId,
            prmAlias,
            cancellationTokenSource.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Calls shared.facility_aliases_insert_or_update with the same two arguments as the alias
    /// delete call, typed the same way, and returns its integer result, with 0 when the result is
    /// NULL.
    /// </summary>
    public async System.Threading.Tasks.Task<int> FacilityAliasesInsertOrUpdateAsync(
        int? prmFacilityId,
        string? prmAlias,
        System.Threading.CancellationToken cancellationToken)
    {
        var result = default(int);
        var db = Database;
        var fconnection = db.GetDbConnection();

        if (fconnection is not Npgsql.NpgsqlConnection connection)
        {
            throw new System.NotSupportedException("Unsupported database connection type.");
        }

        var needClose = false;

        if (connection.State != System.Data.ConnectionState.Open)
        {
            // The OpenAsync call is not given the cancellation token, so only command execution
            // below can be cancelled.
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

        try
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "shared.facility_aliases_insert_or_update";

                var p = cmd.CreateParameter();
                p.ParameterName = "prm_facility_id";
                p.Direction = System.Data.ParameterDirection.Input;
                p.DbType = System.Data.DbType.Int32;

                if (prmFacilityId != null)
                {
                    p.Value = prmFacilityId;
                }
                else
                {
                    p.Size = -1;
                    p.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(p);

                var r = cmd.CreateParameter();
                r.ParameterName = "prm_alias";
                r.Direction = System.Data.ParameterDirection.Input;
                r.DbType = System.Data.DbType.String;
                // Sent as citext, like the alias in the delete call, so both alias procedures
                // receive the value typed the same way.
                r.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;

                if (prmAlias != null)
                {
                    r.Value = prmAlias;
                }
                else
                {
                    r.Size = -1;
                    r.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(r);

                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = System.Data.DbType.Int32;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);

                cmd.Prepare();
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                if (returnValueParameter.Value is not System.DBNull)
                {
                    // An integer result is copied out here. If the procedure returns NULL, result
                    // keeps its default of 0.
                    result = (int)returnValueParameter.Value!;
                }
            }
        }
        finally
        {
            if (needClose)
            {
                connection.Close();
            }
        }

        return result;
    }

    /// <summary>
    /// Runs the boolean check below under a token that cancels after GetCommandTimeout.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> FacilityIsBeingUsedAsync(
        int? prmFacilityId)
    {
        using var cancellationTokenSource = new System.Threading.CancellationTokenSource(GetCommandTimeout());
        return await FacilityIsBeingUsedAsync(
            prmFacilityId,
            cancellationTokenSource.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Calls shared.facility_is_being_used with one facility id and returns its boolean result. The
    /// return parameter is typed Boolean instead of Int32, and a NULL result comes back as false,
    /// which reads the same as a plain false.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> FacilityIsBeingUsedAsync(
        int? prmFacilityId,
        System.Threading.CancellationToken cancellationToken)
    {
        // Starts at false, which is also what the caller gets if the procedure answers NULL.
        var result = default(bool);
        var db = Database;
        var fconnection = db.GetDbConnection();

        if (fconnection is not Npgsql.NpgsqlConnection connection)
        {
            throw new System.NotSupportedException("Unsupported database connection type.");
        }

        var needClose = false;

        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

        try
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "shared.facility_is_being_used";

                var p = cmd.CreateParameter();
                p.ParameterName = "prm_facility_id";
                p.Direction = System.Data.ParameterDirection.Input;
                p.DbType = System.Data.DbType.Int32;

                if (prmFacilityId != null)
                {
                    p.Value = prmFacilityId;
                }
                else
                {
                    p.Size = -1;
                    p.Value = System.DBNull.Value;
                }

                cmd.Parameters.Add(p);

                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                // The result is declared as Boolean so that the value read back can be unboxed to
                // bool below.
                returnValueParameter.DbType = System.Data.DbType.Boolean;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);

                cmd.Prepare();
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                if (returnValueParameter.Value is not System.DBNull)
                {
                    // Unboxed directly to bool, so the provider must hand back a boxed Boolean;
                    // any other type throws InvalidCastException.
                    result = (bool)returnValueParameter.Value!;
                }
            }
        }
        finally
        {
            if (needClose)
            {
                // The same close-only-if-opened rule as every other method here, applied even when
                // execution throws.
                connection.Close();
            }
        }

        return result;
    }

    /// <summary>
    /// Forwards the id to the token-taking overload of LdapDirectoriesDeleteAsync with a token that
    /// cancels after GetCommandTimeout. Awaiting keeps the token source undisposed until that call
    /// completes.
    /// </summary>
    public async System.Threading.Tasks.Task<int> LdapDirectoriesDeleteAsync(
        int? prmId)
    {
        using var cancellationTokenSource = new System.Threading.CancellationTokenSource(GetCommandTimeout());
        return await LdapDirectoriesDeleteAsync(
            prmId,
            cancellationTokenSource.Token).ConfigureAwait(false);
    }
}
