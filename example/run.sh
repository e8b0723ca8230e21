#!/usr/bin/env bash
# 启动 stubs/ 中的替身服务（127.0.0.1:11434，即 Ollama 预设地址），等待其就绪，运行示例，然后停止替身服务。
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/Dorrinor.AI.Stubs -v q -nologo
dotnet build example/Dorrinor.AI.Example -v q -nologo
dotnet stubs/Dorrinor.AI.Stubs/bin/Debug/net10.0/Dorrinor.AI.Stubs.dll http://127.0.0.1:11434 &
stub=$!
trap 'kill $stub 2>/dev/null || true' EXIT
for _ in $(seq 1 100); do
  (exec 3<>/dev/tcp/127.0.0.1/11434) 2>/dev/null && break
  sleep 0.1
done
dotnet example/Dorrinor.AI.Example/bin/Debug/net10.0/Dorrinor.AI.Example.dll
