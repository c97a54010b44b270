KERNEL32 = $(CURDIR)/build/libkernel32.so
EXE = src/bin/Debug/net48/OneNightAfterChsLauncher.exe
export LANG ?= C.UTF-8

.PHONY: build test run

$(KERNEL32): stubs/kernel32.c
	mkdir -p build
	gcc -shared -fPIC -O2 -o $@ $<

build: $(KERNEL32)
	dotnet build src

test: $(KERNEL32)
	LD_PRELOAD=$(KERNEL32) xvfb-run -a dotnet test tests

run: build
	rm -rf build/game && cp -r stubs/game build/game && cp $(EXE) build/game/
	cd build/game && LD_PRELOAD=$(KERNEL32) $(if $(DISPLAY),,xvfb-run -a) mono OneNightAfterChsLauncher.exe $(ARGS)
