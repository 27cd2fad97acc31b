#!/usr/bin/env python3
"""Stand-in for llama.cpp's `llama-server` (the translating server AiSubsPack downloads).

Answers what AiSubsServers asks of it, on the host and port it is started with:
  GET  /health      -> {"status":"ok"}
  POST /completion  -> JSON {"prompt": ..., "stop": [...], ...}  ->  {"content": ...}
No model runs here: the text to translate is the prompt's middle paragraph (between the
instruction and the answer cue), and it comes back marked with the language the instruction
asks for ("[ko] " + text for Korean) — or unchanged when the instruction names no known one.
Like the real server it will not start without its model (-m).
"""
import json
import re
from stand_in import JsonHandler, read_body, serve

CODES = {"korean": "ko", "english": "en", "japanese": "ja"}



def complete(prompt):
    paragraphs = prompt.split("\n\n")
    source = "\n\n".join(paragraphs[1:-1]) if len(paragraphs) > 2 else paragraphs[-1]
    wanted = re.search(r"into (\w+)", paragraphs[0])
    code = CODES.get(wanted.group(1).lower()) if wanted else None
    return " [%s] %s" % (code, source.strip()) if code else " " + source.strip()


class Handler(JsonHandler):
    name = "llama stand-in"

    def do_POST(self):
        body = read_body(self)
        if self.path != "/completion":
            self.answer(404, {"error": "not found"})
            return
        try:
            ask = json.loads(body)
            prompt = ask["prompt"]
        except (ValueError, KeyError, TypeError):
            self.answer(400, {"error": "expected JSON with a 'prompt'"})
            return
        content = complete(prompt)
        for stop in ask.get("stop", []):
            if stop and stop in content:
                content = content[:content.index(stop)]
        self.answer(200, {"content": content, "stop": True, "tokens_predicted": len(content.split())})


def main():
    serve(Handler, "error: failed to load model '%s'", 1)


if __name__ == "__main__":
    main()
