#!/usr/bin/env bash
# Compila DalsaBex.App e DalsaBex.Service e roda todos os testes.
set -euo pipefail
cd "$(dirname "$0")"

bash tests/ambiente.sh

dotnet build src/DalsaBex.App/DalsaBex.App.csproj -nologo -v q
# Xvfb: o teste do cadastro Open cria o formulário (Windows Forms no Mono precisa de um display).
xvfb-run -a dotnet test tests/DalsaBex.App.Tests/DalsaBex.App.Tests.csproj -nologo

dotnet build src/DalsaBex.Service/DalsaBex.Service.csproj -nologo -v q
dotnet build stubs/DalsaBex.Stubs.Server/DalsaBex.Stubs.Server.csproj -nologo -v q
dotnet test tests/DalsaBex.Service.Tests/DalsaBex.Service.Tests.csproj -nologo
