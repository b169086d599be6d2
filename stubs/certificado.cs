// e-CNPJ de teste para execuções fora do Windows (no lugar do certificado A1 da empresa instalado no repositório
// "Pessoal" do Windows): um certificado RSA autoassinado com a chave privada, o CNPJ no subject como a
// ICP-Brasil o escreve ("CN=RAZAO:CNPJ"), colocado no repositório pessoal do usuário atual (X509Store My /
// CurrentUser), onde o DFeCertificateService procura. Um anterior com o mesmo subject é substituído.
// Uso: dotnet run stubs/certificado.cs -- "RAZAO SOCIAL" CNPJ
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var assunto = $"CN={args[0]}:{args[1]}, OU=Certificado PJ A1, O=ICP-Brasil, C=BR";
using var rsa = RSA.Create(2048);
var pedido = new CertificateRequest(assunto, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
using var gerado = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
using var cert = X509CertificateLoader.LoadPkcs12(gerado.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);

using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
store.Open(OpenFlags.ReadWrite);
foreach (var antigo in store.Certificates.Where(c => c.Subject == cert.Subject))
    store.Remove(antigo);
store.Add(cert);
Console.WriteLine($"{cert.Subject} {cert.Thumbprint}");
