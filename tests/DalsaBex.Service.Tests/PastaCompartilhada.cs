namespace DalsaBex.Service.Tests;

/// <summary>
/// Testes que usam CommonApplicationData/VallaZa/DalsaBex (pasta única da máquina) não rodam em paralelo entre si.
/// </summary>
[CollectionDefinition("PastaCompartilhada", DisableParallelization = true)]
public class PastaCompartilhada
{
}
