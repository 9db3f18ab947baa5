/*
 * Exception that carries an API error code alongside its message text.
 */
using System;

namespace LorvoVex.Client.Services;

public sealed class ApiException : Exception
{
    public ApiException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
