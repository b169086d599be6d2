/*
 * Holds a company's name and CNPJ as plain strings, both empty by default.
 */
namespace DalsaBex.Service;

public class EmpresaInfo
{
    public string Razao { get; set; } = "";

    public string Cnpj { get; set; } = "";
}
