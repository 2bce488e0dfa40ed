/*
 * Immutable records with value equality for a Windows proxy credential and its descriptive
 * metadata.
 */
namespace RenveTor.Management.Cim;

public sealed record ProxyWindowsCredential(
    string Ref,
    string UserName,
    string Domain,
    string Password);

/// <summary>
/// Shares Ref, UserName and Domain with the credential record but has no Password, adding Kind
/// instead.
/// </summary>
public sealed record ProxyCredentialMetadata(
    string Ref,
    string Kind,
    string UserName,
    string Domain);
