// 示例：运行库自带的 OllamaServiceExample（调用 Ollama 预设 http://localhost:11434）。
// 由 example/run.sh 启动，届时 127.0.0.1:11434 上是 stubs/ 中的替身服务。
using Dorrinor.AI.Examples;

await OllamaServiceExample.RunExample();
