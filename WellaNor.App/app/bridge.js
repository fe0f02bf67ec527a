// The page's end of the bridge to its window (TransportHost): the window calls lornetecBridge.receive with each
// message as JSON text (answer, refusal, event, state); the page posts its queries and commands with CefSharp.PostMessage.
(function () {
  var waiting = {}, next = 0, listeners = { state: [], event: [] };

  function post(message) {
    CefSharp.PostMessage(JSON.stringify(message));
  }

  var bridge = window.lornetecBridge = {
    /** Sends a query; the promise ends with its answer's result, or fails with the refusal's words. */
    query: function (name, payload) {
      var id = String(++next);
      return new Promise(function (resolve, reject) {
        waiting[id] = { resolve: resolve, reject: reject };
        post({ kind: "query", id: id, name: name, payload: payload });
      });
    },
    command: function (name, payload) {
      post({ kind: "command", name: name, payload: payload });
    },
    onState: function (listener) { listeners.state.push(listener); },
    onEvent: function (listener) { listeners.event.push(listener); },
    receive: function (text) {
      var message = JSON.parse(text), asked = waiting[message.id];
      if ((message.kind === "answer" || message.kind === "refusal") && asked) {
        delete waiting[message.id];
        if (message.kind === "answer") asked.resolve(message.result); else asked.reject(new Error(message.error));
      } else if (message.kind === "state") {
        listeners.state.forEach(function (listener) { listener(message.key, message.value); });
      } else if (message.kind === "event") {
        listeners.event.forEach(function (listener) { listener(message.name, message.payload); });
      }
    },

    /** A section sending any of the names with a JSON payload, showing a query's answer or refusal. */
    sender: function (heading, names, asQuery) {
      var section = add(document.body, "section");
      add(section, "h2", heading);
      var name = add(section, "select"), payload = add(section, "textarea"), send = add(section, "button", "Send"),
        shown = add(section, "pre");
      names.forEach(function (each) { add(name, "option", each); });
      payload.placeholder = "payload (JSON, empty for none)";
      send.onclick = function () {
        var value;
        try {
          value = payload.value.trim() ? JSON.parse(payload.value) : null;
        } catch (error) {
          shown.textContent = "The payload is not JSON: " + error.message;
          return;
        }
        if (!asQuery) {
          bridge.command(name.value, value);
          shown.textContent = "Sent " + name.value + ".";
          return;
        }
        shown.textContent = "Waiting for " + name.value + "…";
        bridge.query(name.value, value).then(function (result) {
          shown.textContent = JSON.stringify(result, null, 2);
        }, function (error) {
          shown.textContent = "Refused: " + error.message;
        });
      };
    },

    /** A section listing each event as it comes. */
    events: function () {
      var section = add(document.body, "section");
      add(section, "h2", "Events");
      var list = add(section, "ul");
      bridge.onEvent(function (name, payload) {
        add(list, "li", name + " " + JSON.stringify(payload));
      });
    },
  };

  function add(parent, tag, text) {
    var made = parent.appendChild(document.createElement(tag));
    if (text !== undefined) made.textContent = text;
    return made;
  }
})();
