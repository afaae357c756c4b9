using CodeWalker.GameFiles;
