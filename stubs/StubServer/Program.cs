// Stand-in server for what this machine cannot reach: the chat APIs of OpenAI, Grok, Anthropic
// and Gemini, Ollama's API, the vendor's update check, and plain file serving. No language model
// runs here: a chat reply echoes the last user message in small chunks.
StubServer.StubServerApp.Build(args).Run();
