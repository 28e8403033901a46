namespace PrideLia.Sync.Client.Services;

using Microsoft.Data.SqlClient;
using Polly;
using System.Data;

/// <summary>
/// Provides resilience and retry logic for SQL Server operations using Polly v8.
/// Implements exponential backoff for transient SQL Server errors.
/// </summary>
public class SqlResilienceService
{
    private readonly ILogger<SqlResilienceService> _logger;
    private readonly ResiliencePipeline _pipeline;
    /// <summary>
    /// Result-returning calls go through this separate object-typed pipeline, which hands
    /// ExecuteAsync&lt;T&gt; its result as T.
    /// </summary>
    private readonly ResiliencePipeline<object> _pipelineWithResult;

    // SQL Server transient error codes that should trigger automatic retry
    private static readonly HashSet<int> TransientSqlErrors = new()
    {
        // Connection errors
        -2,     // Connection timeout
        -1,     // Connection failed
        2,      // Connection failed
        53,     // Named Pipes connection error
        1205,   // Deadlock victim
        1222,   // Lock request timeout
        8645,   // Timeout waiting for memory resource
        8651,   // Low memory condition
        10928,  // Resource limit reached
        10929,  // Database has reached maximum size quota
        10053,  // An established connection was aborted by the software in your host machine
        10054,  // An existing connection was forcibly closed by the remote host
        10060,  // A connection attempt failed because the connected party did not properly respond

        // Azure SQL Database transient errors
        40143,  // Connection hosted at an inactive SQL Azure instance
        40197,  // The service encountered an error processing the request
        40501,  // The service is currently busy
        40540,  // Database is temporarily unavailable
        40613,  // Database on server is not currently available
        40648,  // Dedicated tier quota reached. Please upgrade
        40649,  // Operation is in progress
        40671,  // Transient downgrade occurred
        40675,  // Error occurred on remote SQL Azure server while trying to retrieve the Always On Availability Group state
        49918,  // Cannot service server request at this time
        49919,  // Create or update partition request cannot be satisfied at this time
        49920,  // Too many operations in progress for this cluster node state

        // Common timeout errors
        4060,   // Cannot open database
        4221,   // Login to read-secondary SQL database
        983,    // Database login failed
        921,    // Database is currently in recovery
    };

    /// <summary>
    /// Both pipelines are built once here and shared by every call made on this instance.
    /// </summary>
    public SqlResilienceService(ILogger<SqlResilienceService> logger)
    {
        _logger = logger;
        _pipeline = CreatePipeline();
        _pipelineWithResult = CreatePipelineWithResult();
    }

    private ResiliencePipeline CreatePipeline()
    {
        // An operation runs once plus up to 4 retries, so at most 5 times. Exponential backoff
        // from a 1-second base gives delays of about 1, 2, 4 and 8 seconds before jitter
        // randomizes them. Only a SqlException that passes IsTransientSqlException is retried. Any
        // other exception, including cancellation, propagates at once.
        return new ResiliencePipelineBuilder()
            .AddRetry(new()
            {
                ShouldHandle = new PredicateBuilder()
                    .Handle<SqlException>(IsTransientSqlException),
                MaxRetryAttempts = 4,
                Delay = TimeSpan.FromSeconds(1),
                BackoffType = DelayBackoffType.Exponential,
                UseJitter = true,
                OnRetry = args =>
                {
                    var sqlEx = args.Outcome.Exception as SqlException;
                    var errorNumber = sqlEx?.Number ?? 0;
                    var message = TruncateMessage(sqlEx?.Message ?? args.Outcome.Exception?.Message ?? "Unknown error", 200);

                    // The "of 4" in this text is fixed and must be kept in step with
                    // MaxRetryAttempts.
                    _logger.LogWarning(
                        "SQL transient error (#{ErrorNumber}): {Message}. " +
                        "Retry attempt {AttemptNumber} of 4 after {Delay:F2}s delay.",
                        errorNumber,
                        message,
                        args.AttemptNumber,
                        args.RetryDelay.TotalSeconds);

                    return ValueTask.CompletedTask;
                }
            })
            .Build();
    }

    private ResiliencePipeline<object> CreatePipelineWithResult()
    {
        // These settings mirror CreatePipeline, and the two must be changed together to behave
        // alike.
        return new ResiliencePipelineBuilder<object>()
            .AddRetry(new()
            {
                ShouldHandle = new PredicateBuilder<object>()
                    .Handle<SqlException>(IsTransientSqlException),
                MaxRetryAttempts = 4,
                Delay = TimeSpan.FromSeconds(1),
                BackoffType = DelayBackoffType.Exponential,
                UseJitter = true,
                OnRetry = args =>
                {
                    var sqlEx = args.Outcome.Exception as SqlException;
                    var errorNumber = sqlEx?.Number ?? 0;
                    var message = TruncateMessage(sqlEx?.Message ?? args.Outcome.Exception?.Message ?? "Unknown error", 200);

                    _logger.LogWarning(
                        "SQL transient error (#{ErrorNumber}): {Message}. " +
                        "Retry attempt {AttemptNumber} of 4 after {Delay:F2}s delay.",
                        errorNumber,
                        message,
                        args.AttemptNumber,
                        args.RetryDelay.TotalSeconds);

                    return ValueTask.CompletedTask;
                }
            })
            .Build();
    }

    /// <summary>
    /// Determines if a SQL exception is transient and should trigger a retry.
    /// Checks both the main exception number and any inner errors.
    /// </summary>
    private static bool IsTransientSqlException(SqlException ex)
    {
        // Check if any of the errors in the exception are transient
        foreach (SqlError error in ex.Errors)
        {
            // A single SqlError with a listed number anywhere in the collection makes the whole
            // exception retryable.
            if (TransientSqlErrors.Contains(error.Number))
            {
                return true;
            }
        }

        // Also check the main exception number as a fallback
        if (TransientSqlErrors.Contains(ex.Number))
        {
            return true;
        }

        // Check for generic timeout message in the exception
        if (ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            // Any message containing "timeout" in any letter case is retried, whether or not its
            // number is listed.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Truncates a message to the specified maximum length to avoid log bloat.
    /// </summary>
    private static string TruncateMessage(string message, int maxLength)
    {
        // Example: a 250-character message becomes its first 200 characters plus "...", 203
        // characters in all. Null or empty input comes back unchanged.
        if (string.IsNullOrEmpty(message) || message.Length <= maxLength)
        {
            return message;
        }

        return message.Substring(0, maxLength) + "...";
    }

    /// <summary>
    /// Executes an asynchronous SQL operation with retry logic for transient errors.
    /// </summary>
    /// <param name="operation">The operation to execute, wrapped in a Task</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>A task representing the asynchronous operation</returns>
    public async Task ExecuteAsync(Func<CancellationToken, Task> operation, CancellationToken ct = default)
    {
        await _pipeline.ExecuteAsync(async token =>
        {
            await operation(token);
        }, ct);
    }

    /// <summary>
    /// Executes an asynchronous SQL operation that returns a result, with retry logic for transient errors.
    /// </summary>
    /// <typeparam name="T">The return type of the operation</typeparam>
    /// <param name="operation">The operation to execute, returning a Task of T</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>A task representing the asynchronous operation with a result of type T</returns>
    public async Task<T> ExecuteAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken ct = default)
    {
        return await _pipelineWithResult.ExecuteAsync(async token =>
        {
            return await operation(token);
        }, ct);
    }

    /// <summary>
    /// Opens a SQL connection with retry logic for transient connection errors.
    /// </summary>
    /// <param name="connection">The SQL connection to open</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>A task representing the asynchronous operation</returns>
    public async Task OpenConnectionWithRetryAsync(SqlConnection connection, CancellationToken ct = default)
    {
        // Every attempt calls OpenAsync on the same connection instance.
        await _pipeline.ExecuteAsync(async token =>
        {
            await connection.OpenAsync(token);
        }, ct);
    }

    /// <summary>
    /// Executes a SQL non-query command with retry logic for transient errors.
    /// </summary>
    /// <param name="command">The SQL command to execute</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>The number of rows affected</returns>
    public async Task<int> ExecuteNonQueryWithRetryAsync(SqlCommand command, CancellationToken ct = default)
    {
        return await ExecuteAsync(async token =>
        {
            // Ensure connection is open before executing
            if (command.Connection?.State != System.Data.ConnectionState.Open)
            {
                // The open sits inside the retried delegate, so each attempt reopens a connection
                // that a failed attempt left closed. The command must have a Connection assigned.
                // Without one, a NullReferenceException is thrown here, and it is not retried.
                await command.Connection!.OpenAsync(token);
            }

            return await command.ExecuteNonQueryAsync(token);
        }, ct);
    }

    /// <summary>
    /// Executes a SQL scalar command with retry logic for transient errors.
    /// </summary>
    /// <param name="command">The SQL command to execute</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>The scalar value result</returns>
    public async Task<object?> ExecuteScalarWithRetryAsync(SqlCommand command, CancellationToken ct = default)
    {
        return await ExecuteAsync(async token =>
        {
            // Ensure connection is open before executing
            if (command.Connection?.State != System.Data.ConnectionState.Open)
            {
                await command.Connection!.OpenAsync(token);
            }

            return await command.ExecuteScalarAsync(token);
        }, ct);
    }

    /// <summary>
    /// Executes a SQL reader command with retry logic for transient errors.
    /// </summary>
    /// <param name="command">The SQL command to execute</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>A data reader with query results</returns>
    public async Task<SqlDataReader> ExecuteReaderWithRetryAsync(SqlCommand command, CancellationToken ct = default)
    {
        return await ExecuteAsync(async token =>
        {
            // Ensure connection is open before executing
            if (command.Connection?.State != System.Data.ConnectionState.Open)
            {
                await command.Connection!.OpenAsync(token);
            }

            // The returned reader keeps the connection in use until the caller disposes it.
            return await command.ExecuteReaderAsync(token);
        }, ct);
    }

    /// <summary>
    /// Executes a SQL bulk copy operation with retry logic for transient errors.
    /// </summary>
    /// <param name="bulkCopy">The bulk copy instance</param>
    /// <param name="dataReader">The data reader to copy from</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>A task representing the asynchronous operation</returns>
    public async Task BulkCopyWithRetryAsync(SqlBulkCopy bulkCopy, IDataReader dataReader, CancellationToken ct = default)
    {
        // The reader is forward-only, so its rows are read once here and every attempt copies
        // all of them from the first row.
        var rows = new DataTable();
        rows.Load(dataReader);

        await _pipeline.ExecuteAsync(async token =>
        {
            await bulkCopy.WriteToServerAsync(rows, token);
        }, ct);
    }
}
