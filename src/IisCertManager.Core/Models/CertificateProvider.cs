/*
 * ACME certificate authorities that a domain can be issued from.
 */
namespace IisCertManager.Core.Models;

public enum CertificateProvider
{
    LetsEncrypt,
    ZeroSsl
}
