# make test: builds K-YOU, the stand-ins and the tests, and runs the tests under Mono.
# make run: builds, lays out the game folder out/game and starts the host stand-in there, reading standard input.
BIN := out/bin
XUNIT = $(shell dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

build:
	dotnet build tests -c Release -o $(BIN) -nologo -v q
	gcc -shared -fPIC -Wall -o $(BIN)/libwinmm.so stubs/native/winmm.c
	gcc -shared -fPIC -Wall -o $(BIN)/libuser32.so stubs/native/user32.c

test: build
	rm -rf out/home && mkdir -p out/home
	HOME=$(CURDIR)/out/home mono $(XUNIT) $(BIN)/K-YOU.Tests.dll -noshadow -noappdomain

run: build
	mkdir -p out/game/scripts
	cp $(BIN)/ScriptHookVDotNet3.exe out/game/
	cp $(BIN)/K-YOU.dll $(BIN)/NAudio.dll $(BIN)/libwinmm.so $(BIN)/libuser32.so out/game/scripts/
	cd out/game && mono ScriptHookVDotNet3.exe

.PHONY: build test run
